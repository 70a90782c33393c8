/*
 * Matches component versions by Id only, ignoring every other field, and hashes by that same Id so
 * equal versions share a hash; two nulls compare equal.
 */
using System.Collections.Generic;

namespace InstalatorCore.Components
{
    public class VersionEqualityComparer : IEqualityComparer<ComponentVersion>
    {
        public bool Equals(ComponentVersion x, ComponentVersion y)
        {
            if (x == null && y == null) return true;
            if (x == null || y == null) return false;
            if (x.Id == y.Id) return true;
            return false;
        }

        public int GetHashCode(ComponentVersion obj)
        {
            return obj.Id.GetHashCode();
        }
    }
}
