/*
 * Read-only view of a named graph and its nodes.
 */
using System.Collections.Generic;

namespace PrioritizeTypeDependency.Graphs
{
    public interface IDotGraph
    {
        string GetName();
        IEnumerable<IDotNode> GetNodes();
    }
}
