/*
 * Contract for node values whose graph label can be omitted or compared.
 */
namespace PrioritizeTypeDependency.Graphs
{
    public interface ILabeledNodeValue
    {
        string ToStringWithoutGraphLabel();

        bool IsLabelEqualsTo(string label);
    }
}
