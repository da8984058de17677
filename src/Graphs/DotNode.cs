/*
 * Wraps one non-null labeled value and keeps its outgoing edge targets in insertion order. Text
 * output and graph membership are delegated to the wrapped value. DotGraph uses IsInGraph to
 * decide whether an edge target is printed with or without its label.
 */
using System;
using System.Collections.Generic;

namespace PrioritizeTypeDependency.Graphs
{
    public class DotNode<T> : IDotNode
        where T : ILabeledNodeValue
    {
        private T _nodeValue;

        public DotNode(T nodeValue)
        {
            if (nodeValue == null)
            {
                throw new ArgumentException("Attempting to create a node with null value.");
            }

            _nodeValue = nodeValue;
            OutgoingEdges = new List<DotNode<T>>();
        }

        private List<DotNode<T>> OutgoingEdges { get; }

        /// <summary>
        /// Contains uses DotNode equality, which is reference equality because Equals is not
        /// overridden here. Since DotGraph hands out one node per value, adding the same target
        /// twice leaves a single edge.
        /// </summary>
        public void AddOutgoingEdge(DotNode<T> targetNode)
        {
            if (OutgoingEdges.Contains(targetNode))
            {
                return;
            }

            OutgoingEdges.Add(targetNode);
        }

        public override string ToString()
        {
            return _nodeValue.ToString();
        }

        IEnumerable<IDotNode> IDotNode.OutgoingEdges()
        {
            return OutgoingEdges;
        }

        public string ToStringWithoutGraphLabel()
        {
            return _nodeValue.ToStringWithoutGraphLabel();
        }

        public bool IsInGraph(string graphName)
        {
            return _nodeValue.IsLabelEqualsTo(graphName);
        }
    }
}
