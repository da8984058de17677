/*
 * Node view used for rendering: edge targets, unlabeled text, and graph membership by name.
 */
using System.Collections.Generic;

namespace PrioritizeTypeDependency.Graphs
{
    public interface IDotNode
    {
        IEnumerable<IDotNode> OutgoingEdges();
        string ToStringWithoutGraphLabel();

        bool IsInGraph(string graphName);
    }
}
