/*
 * Cleans a loaded catalog in place. The same instance is returned so the call can be chained.
 */
using InstalatorCore.Configuration;

namespace InstalatorCore.Extensions
{
    public static class InstallerConfigurationExtensions
    {
        /// <summary>
        /// Drops null components and components without versions.
        /// </summary>
        public static InstallerConfiguration RemoveNullComponents(this InstallerConfiguration installerConfiguration)
        {
            // A null configuration or a null list leaves nothing to do. A component whose version
            // list is empty is kept; only a null list removes it.
            installerConfiguration?.Component?.RemoveAll(p => p == null || p.ComponentVersion == null);
            return installerConfiguration;
        }
    }
}
