/*
 * Maps component versions to the components that own them and collects the transitive dependencies
 * of a version that are neither auto-selected nor prompt-selected.
 */
using InstalatorCore.Components;
using InstalatorCore.Components.DatabaseEntities;
using System.Collections.Generic;
using System.Linq;

namespace InstalatorCore.Extensions
{
    public static class VersionExtensions
    {
        /// <summary>
        /// Returns the first component whose ComponentVersion collection holds an entry with the
        /// same Id, or null if there is none.
        /// </summary>
        public static Component ConvertToComponent(this ComponentVersion version, IEnumerable<Component> components)
            => components.Where(p => p.ComponentVersion.Any(s => s.Id == version.Id)).FirstOrDefault();

        /// <summary>
        /// Walks the dependencies depth-first. Each qualifying dependency is turned into a version
        /// through ConvertToVersion and added, followed by its own qualifying dependencies, and
        /// duplicates are removed at the end with default equality. There is no visited set, so the
        /// dependency graph must be acyclic or the recursion never ends.
        /// </summary>
        public static IEnumerable<ComponentVersion> GetAllDependencies(this ComponentVersion version, IEnumerable<ComponentVersion> versions)
        {
            var componentVersions = new List<ComponentVersion>();
            //można sprawdzac wszystkie zalezności ale najwygodniej sprawdzać wszystkie które nie są promptselection ani autoselection
            //pozostałe zalezności bedą się explodowały na instalke razem z nimi
            if (version.Depends != null)
            {
                // A dependency is followed only when both flags are false; one with either flag
                // set is skipped, along with anything reachable only through it.
                var dependences = version.Depends.Where(p => p.AutoSelection == false && p.PromptSelection == false);
                if (dependences != null && dependences.Any())
                {
                    foreach (var dependence in dependences)
                    {
                        var dependComponentVersion = dependence.ConvertToVersion(versions);
                        componentVersions.Add(dependComponentVersion);
                        //mozliwość wczytywania wszystkich zaleznoiśi w sprawdzonych(wszystkie to autoselection = true)
                        var nestedDependences = dependComponentVersion.GetAllDependencies(versions);
                        if (nestedDependences != null)
                        {
                            if (nestedDependences.Any())
                            {
                                componentVersions.AddRange(nestedDependences);
                            }
                        }
                    }
                }
            }
            return componentVersions.Distinct();
        }
    }
}
