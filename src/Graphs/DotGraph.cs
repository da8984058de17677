/*
 * Collects nodes keyed by their values and renders them as Graphviz DOT text. GetOrAddNode keeps
 * one DotNode per distinct value, and edges are added on those nodes directly. ToString first
 * prints the nodes registered through AddNodesDeclaration, then walks every node's outgoing edges.
 * An edge target whose label matches this graph's Name is printed as bare type text; any other
 * target keeps its label, so it shows as a separate DOT node.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrioritizeTypeDependency.Graphs
{
    internal class DotGraph<T> : IDotGraph
        where T : ILabeledNodeValue
    {
        // platform independent newline character
        private static readonly string Newline = "\n";

        /// <summary>
        /// Lookups rely on T's Equals and GetHashCode, so equal values share one node.
        /// </summary>
        private readonly Dictionary<T, DotNode<T>> _valueToNodeObject = new Dictionary<T, DotNode<T>>();

        // dependency nodes that should be declared in the graph without any outgoing edge.
        private HashSet<T> _nodesToDeclare = new HashSet<T>();

        public DotGraph(string graphName)
        {
            Name = graphName;
        }

        public string Name { get; }

        public string Comment { get; set; }

        /// <summary>
        /// Returns the node already registered for an equal value, or creates and registers one; it
        /// never returns null.
        /// </summary>
        public DotNode<T> GetOrAddNode(T nodeValue)
        {
            if (ContainsNode(nodeValue))
            {
                return GetNode(nodeValue);
            }

            var node = new DotNode<T>(nodeValue);
            _valueToNodeObject[nodeValue] = node;
            return node;
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();

            stringBuilder.Append("digraph \"" + Name + "\"{" + Newline);

            // The Comment is written verbatim on its own line; if it is null, concatenation gives
            // an empty line.
            stringBuilder.Append(Comment + Newline);

            // Declarations come before edges so these nodes appear even with no edges; their order
            // follows HashSet enumeration.
            foreach (var nodeValue in _nodesToDeclare)
            {
                stringBuilder.Append("\"" + nodeValue.ToStringWithoutGraphLabel() + "\";" + Newline);
            }

            foreach (var node in GetNodes())
                foreach (var outgoingEdgeNode in node.OutgoingEdges())
                {
                    stringBuilder.Append("\"" + node.ToStringWithoutGraphLabel() + "\"\t->\t\"" +
                                         GetTargetNodeValue(outgoingEdgeNode) + "\"" + Newline);
                }

            stringBuilder.Append("}");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// For example, in a graph named "A.dll" a target whose DllName is "A.dll" prints only its
        /// type text, while one from "B.dll" prints the type text followed by "(B.dll)".
        /// </summary>
        private string GetTargetNodeValue(IDotNode targetNode)
        {
            if (targetNode.IsInGraph(Name))
            {
                return targetNode.ToStringWithoutGraphLabel();
            }

            return targetNode.ToString();
        }

        public string GetName()
        {
            return Name;
        }

        public IEnumerable<IDotNode> GetNodes()
        {
            return _valueToNodeObject.Values;
        }

        public bool ContainsNode(T value)
        {
            return _valueToNodeObject.ContainsKey(value);
        }

        /// <summary>
        /// Returns null rather than throwing when no node exists for the value.
        /// </summary>
        public DotNode<T> GetNode(T value)
        {
            if (!_valueToNodeObject.ContainsKey(value))
            {
                return null;
            }

            return _valueToNodeObject[value];
        }

        /// <summary>
        /// UnionWith drops values equal to ones already present; the values need not have nodes in
        /// the graph.
        /// </summary>
        public void AddNodesDeclaration(IEnumerable<T> nodes)
        {
            _nodesToDeclare.UnionWith(nodes);
        }
    }
}
