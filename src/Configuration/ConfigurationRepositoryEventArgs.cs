/*
 * Event data that hands the loaded InstallerConfiguration to subscribers; the constructor stores
 * the reference it is given.
 */
using System;

namespace InstalatorCore.Configuration
{
    public class ConfigurationRepositoryEventArgs : EventArgs
    {
        public InstallerConfiguration InstallerConfiguration { get; set; }

        public ConfigurationRepositoryEventArgs(InstallerConfiguration installerConfiguration)
        {
            InstallerConfiguration = installerConfiguration;
        }
    }
}
