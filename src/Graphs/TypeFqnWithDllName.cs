/*
 * Identifies a type by its TypeFqn plus a DLL name that acts as its graph label. Equality and
 * hashing combine both parts, so the same type from two DLLs becomes two nodes.
 */
using System;

namespace PrioritizeTypeDependency.Graphs
{
    public class TypeFqnWithDllName : ILabeledNodeValue
    {
        public TypeFqn TypeFqn { get; }

        public string DllName { get; }

        public TypeFqnWithDllName(TypeFqn typeFqn, string dllName)
        {
            TypeFqn = typeFqn;
            DllName = dllName;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != GetType())
            {
                return false;
            }

            var castedObj = (TypeFqnWithDllName)obj;
            return castedObj.TypeFqn.Equals(TypeFqn) && castedObj.DllName.Equals(DllName);
        }

        public override int GetHashCode()
        {
            // Matches Equals by combining both parts; unlike ToString, this method and Equals need
            // a non-null DllName.
            return 1 + TypeFqn.GetHashCode() + 31 * DllName.GetHashCode();
        }

        public override string ToString()
        {
            // A DllName of "X.dll" appends "(X.dll)"; a null DllName leaves only the type text.
            return TypeFqn + (DllName != null ? "(" + DllName + ")" : "");
        }

        public string ToStringWithoutGraphLabel()
        {
            return TypeFqn.ToString();
        }

        public bool IsLabelEqualsTo(string label)
        {
            // string.Equals(string) compares ordinally and is case-sensitive.
            return DllName.Equals(label);
        }
    }
}
