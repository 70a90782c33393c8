/*
 * Contract for loading the installer configuration locally or remotely and reading its components
 * and Windows types. Loads report their outcome through DownloadedConfiguration or Failed rather
 * than return values, and a load may raise them before returning, so listeners should be attached
 * first.
 */
using InstalatorCore.Download;
using InstalatorCore.Components;
using InstalatorCore.Components.DatabaseEntities.Types;
using System;
using System.Collections.Generic;
using System.IO;

namespace InstalatorCore.Configuration
{
    public interface IConfigurationRepository
    {
        bool LocalAvailable();
        void LoadLocal();
        void LoadRemote(Action<DownloadQualityEventArgs> downloadQuality = null);
        IEnumerable<Component> SelectAllComponents();
        IEnumerable<Component> SelectOwnComponents();

        IEnumerable<WindowsType> SelectAllWindowsTypes();

        InstallerConfiguration InstallerConfiguration { get; set; }
        event EventHandler<ConfigurationRepositoryEventArgs> DownloadedConfiguration;
        event EventHandler<ErrorEventArgs> Failed;
    }
}
