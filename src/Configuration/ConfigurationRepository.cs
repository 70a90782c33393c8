/*
 * Loads the installer configuration from one of three sources and announces the result through
 * DownloadedConfiguration or Failed. LoadLocal decrypts a file in the current directory.
 * LoadRemote first asks the injected restore object for saved text; only when that yields nothing
 * does it download the text asynchronously and hand it back to the restore object for saving. Each
 * route deserializes a list of configurations, keeps the last one, prefixes every installation and
 * license path with a base folder, and then raises the event. The Select methods read from
 * whichever configuration was loaded last.
 */
using InstalatorCore.Download;
using InstalatorCore.Extensions;
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using InstalatorCore.Components;

namespace InstalatorCore.Configuration
{
    public class ConfigurationRepository : IConfigurationRepository
    {
        private List<Component> components;
        private IConfigurationRepositoryRestore _configurationRepositoryRestore;
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private Downloader downloader;
        /// <summary>
        /// Kept so the previous caller's quality callback can be detached, because a lambda can
        /// only be removed through the same delegate instance.
        /// </summary>
        private EventHandler<DownloadQualityEventArgs> downloadQualityHandler;
        private CatalogConfiguration catalogConfiguration;
        public InstallerConfiguration InstallerConfiguration { get; set; }
        /// <summary>
        /// Checks the current working directory, the same place LoadLocal reads from; ForceOnline
        /// is static, so setting it turns this off for every instance even when the file exists.
        /// </summary>
        public static bool IsLocal
        {
            get
            {
                return File.Exists("RalsavelDB.json") && !ForceOnline;
            }
        }
        private string _localDirectory, _downloadDirectory;
        public static bool ForceOnline { get; set; }
        public event EventHandler<ConfigurationRepositoryEventArgs> DownloadedConfiguration;
        public event EventHandler<ErrorEventArgs> Failed;

        public ConfigurationRepository(IConfigurationRepositoryRestore configurationRepositoryRestore)
        {
            _configurationRepositoryRestore = configurationRepositoryRestore;
            downloader = new Downloader();
            catalogConfiguration = ProgramConfiguration.Instance.ReadConfiguration();
            _localDirectory = "";
            // DownloadPath is read once here, so later catalog changes do not affect the paths of
            // configurations loaded by this instance.
            _downloadDirectory = catalogConfiguration.DownloadPath;
        }

        public bool LocalAvailable()
        {
            return IsLocal;
        }

        public void LoadLocal()
        {
            try
            {
                // With _localDirectory empty, Path.Combine drops that segment and this reads
                // RalsavelDB.json directly under the current directory; decryption errors, parse
                // errors and an empty list (Last throws) all end in the catch below.
                string conf = CryptoHelper.DecryptStringFromBytes(File.ReadAllBytes(Path.Combine(Environment.CurrentDirectory, _localDirectory, "RalsavelDB.json")));
                
                this.InstallerConfiguration = JsonConvert.DeserializeObject<List<InstallerConfiguration>>(conf).Last().RemoveNullComponents();
                
                AlterLocalPaths(this.InstallerConfiguration, LocationType.Local);
                OnDownloadedRepository();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Nie udało się wczytać lokalnej konfiguracji RalsavelDB.json - " + ex.Message);
                OnFailed(ex);
            }
        }

        private enum LocationType
        {
            Local,
            Downloaded
        }

        public void LoadRemote(Action<DownloadQualityEventArgs> downloadQuality = null)
        {
            // Saved text takes priority: when it is present, no network request is made and the
            // downloader is left untouched.
            string conf = _configurationRepositoryRestore.Restore();
            if (conf != null && !String.IsNullOrEmpty(conf))
            {
                // This parse sits outside any try, so malformed saved text throws to the caller
                // instead of raising Failed.
                this.InstallerConfiguration = JsonConvert.DeserializeObject<List<InstallerConfiguration>>(conf).Last().RemoveNullComponents();
                AlterLocalPaths(this.InstallerConfiguration, LocationType.Downloaded);
                OnDownloadedRepository();
                return;
            }

            // The handlers of an earlier call are removed first, so each is subscribed once.
            downloader.DownloadStringCompleted -= Downloader_DownloadStringCompleted;
            downloader.DownloadStringCompleted += Downloader_DownloadStringCompleted;
            downloader.DownloadStringAsync(ProgramMode.GetDataUrl(), Encoding.UTF8);
            downloader.DownloadQuality -= downloadQualityHandler;
            if(downloadQuality != null)
                downloader.DownloadQuality += downloadQualityHandler = (sender, args) => downloadQuality?.Invoke(args);
        }

        private void Downloader_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                // Reading Result throws TargetInvocationException when the download failed, which
                // the first catch turns into Failed; a null result raises neither event.
                string conf = e.Result;
                if (conf != null)
                {
                    this.InstallerConfiguration = JsonConvert.DeserializeObject<List<InstallerConfiguration>>(conf).Last().RemoveNullComponents();
                    // Saving happens only after deserialization succeeded, so the restore object
                    // receives text that has already parsed once.
                    _configurationRepositoryRestore.Save(conf);

                    AlterLocalPaths(this.InstallerConfiguration, LocationType.Downloaded);
                    // The handler detaches only on success; after a failure it stays attached, and
                    // the next LoadRemote removes it before adding it again.
                    downloader.DownloadStringCompleted -= Downloader_DownloadStringCompleted;
                    OnDownloadedRepository();
                }
            }
            catch (TargetInvocationException ex)
            {
                OnFailed(ex);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Nie udało się wczytać zdalnej konfiguracji RalsavelDB.json - " + ex.Message);
                OnFailed(ex);
            }
        }

        /// <summary>
        /// Metoda wybiera wszystkie komponenty wszystkich produktów
        /// </summary>
        public IEnumerable<Component> SelectAllComponents()
        {
            // The list follows InstallerConfiguration, so a later load replaces it.
            if (InstallerConfiguration != null)
            {
                components = InstallerConfiguration.Component;
            }

            return components;
        }

        public IEnumerable<InstalatorCore.Components.DatabaseEntities.Types.WindowsType> SelectAllWindowsTypes()
        {
            // Requires a loaded configuration, since InstallerConfiguration is null before any
            // load.
            return InstallerConfiguration.WindowsTypes;
        }

        public IEnumerable<Component> SelectOwnComponents()
        {
            // Called to refresh the cache; with nothing loaded the cache is null and Where throws.
            SelectAllComponents();
            return components.Where(p => p.OwnProduct);
        }

        /// <summary>
        /// Mutates the freshly deserialized objects in place, so each load prefixes its paths once.
        /// Example: with DownloadPath D:\Dl, setup\a.msi becomes D:\Dl\setup\a.msi, while in Local
        /// mode the empty base leaves it relative. A rooted path stays unchanged, because
        /// Path.Combine returns it as is.
        /// </summary>
        private void AlterLocalPaths(InstallerConfiguration installerConfiguration, LocationType locationType)
        {
            foreach (var component in installerConfiguration.Component)
            {
                foreach (var version in component.ComponentVersion)
                {
                    if (locationType == LocationType.Local)
                    {
                        version.Installation.LocalPath = Path.Combine(_localDirectory, version.Installation.LocalPath);
                        version.License?.ForEach(p => p.LocalPath = Path.Combine(_localDirectory, p.LocalPath));
                    }
                    else
                    {
                        version.Installation.LocalPath = Path.Combine(_downloadDirectory, version.Installation.LocalPath);
                        version.License?.ForEach(p => p.LocalPath = Path.Combine(_downloadDirectory, p.LocalPath));
                    }
                }
            }
        }

        private void OnDownloadedRepository()
        {
            // A null configuration is only logged, and neither DownloadedConfiguration nor Failed
            // fires, so listeners hear nothing.
            if (InstallerConfiguration is null)
            {
                _logger.Error("Niepoprawny format pliku konfiguracyjnego ralsavelDB.json");
                return;
            }
            DownloadedConfiguration?.Invoke(this, new ConfigurationRepositoryEventArgs(InstallerConfiguration));
        }

        private void OnFailed(Exception ex)
        {
            _logger.Error(ex, "Nie udało się wczytać pliku konfiguracji - " + ex.Message);
            Failed?.Invoke(this, new ErrorEventArgs(ex));
        }
    }
}
