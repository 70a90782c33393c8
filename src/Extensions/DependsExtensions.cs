/*
 * Resolves a dependency record to the catalog version whose Id equals its DependencyId. The first
 * match wins when ids repeat, and the result is null when no version matches.
 */
using InstalatorCore.Components;
using InstalatorCore.Components.DatabaseEntities;
using System.Collections.Generic;
using System.Linq;

namespace InstalatorCore.Extensions
{
    public static class DependsExtensions
    {
        public static ComponentVersion ConvertToVersion(this Depends depends, IEnumerable<ComponentVersion> versions)
            => versions.Where(p => p.Id == depends.DependencyId).FirstOrDefault();
    }
}
