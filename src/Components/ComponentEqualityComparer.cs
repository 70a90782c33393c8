/*
 * Compares components by Id alone, so two objects with the same Id are equal and hash alike; two
 * nulls count as equal, while a null and a non-null do not.
 */
using System.Collections.Generic;

namespace InstalatorCore.Components
{
    public class ComponentEqualityComparer : IEqualityComparer<Component>
    {
        public bool Equals(Component x, Component y)
        {
            if (x == null && y == null) return true;
            if (x == null || y == null) return false;
            if (x.Id == y.Id) return true;
            return false;
        }

        public int GetHashCode(Component obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
