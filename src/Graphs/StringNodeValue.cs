namespace PrioritizeTypeDependency.Graphs
{
    /// <summary>
    /// A node value that is one plain string, such as a library's file name in the summary graph.
    /// </summary>
    public class StringNodeValue : ILabeledNodeValue
    {
        private readonly string _value;

        public StringNodeValue(string value)
        {
            _value = value;
        }

        public override bool Equals(object obj)
        {
            // Equal by the string, so DotGraph keeps one node for every value of the same name.
            return obj is StringNodeValue other && string.Equals(other._value, _value);
        }

        public override int GetHashCode()
        {
            return _value?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return _value;
        }

        public string ToStringWithoutGraphLabel()
        {
            return _value;
        }

        /// <summary>
        /// The value carries no graph label, so it matches none.
        /// </summary>
        public bool IsLabelEqualsTo(string label)
        {
            return false;
        }
    }
}
