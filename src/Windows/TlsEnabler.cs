/*
 * Decides whether one of a few older Windows builds needs a TLS update package, downloads and
 * installs it with wusa.exe, then writes WinHTTP and SCHANNEL registry values. Control is split in
 * two: Install starts an asynchronous download into a temp file whose path is kept in targetPath,
 * and the DownloadCompleted handler, attached in the constructor, runs the installer and the
 * registry changes. The result arrives only through InstallationComplete, with status 0 for
 * success and 1 for failure, so callers should subscribe before calling Install. Separate helpers
 * set .NET 4 strong-crypto values and check whether a download returns any text.
 */
using InstalatorCore.Configuration;
using InstalatorCore.Download;
using InstalatorCore.Instal;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using NLog;

namespace InstalatorCore.Windows
{
    public class TlsEnabler
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private IRegistryCheck _registryCheck;
        private IDownloader _downloader;
        private IInstallationService _installer;
        private string targetPath;
        /// <summary>
        /// Build, bitness and the server flag are read once when the object is created, and every
        /// later check uses these cached values.
        /// </summary>
        private string windowsBuild = OSHelper.GetWindowsBuild();
        private bool is64Bit = OSHelper.Is64BitOperatingSystem();
        private bool isServer = OSHelper.IsWindowsServer();

        public event EventHandler<InstallationCompletedEventArgs> InstallationComplete;

        /// <summary>
        /// The handler stays attached to the injected downloader for this object's lifetime. Any
        /// completed download on it therefore triggers an install attempt using the current
        /// targetPath.
        /// </summary>
        public TlsEnabler(IRegistryCheck registryCheck, IDownloader downloader, IInstallationService installation)
        {
            this._registryCheck = registryCheck;
            this._downloader = downloader;
            this._installer = installation;
            this._downloader.DownloadCompleted += Downloader_DownloadCompleted;
        }

        /// <summary>
        /// True only on builds 6002, 7601 or 9200 when the WinHTTP registry value lacks the 2048
        /// bit tested by CheckTlsEnabled.
        /// </summary>
        public bool CheckInstallationRequired()
            => (windowsBuild.Equals("6002") || windowsBuild.Equals("7601") || windowsBuild.Equals("9200"))
                    && (!this.CheckTlsEnabled());

        /// <summary>
        /// Depends on the build alone, not on any registry state.
        /// </summary>
        public bool CheckCAUpdateRequired()
            => windowsBuild.Equals("6002") || windowsBuild.Equals("7601") || windowsBuild.Equals("9200");

        /// <summary>
        /// On an unsupported build GetKBurl throws. That exception is logged here and no
        /// InstallationComplete event is raised, so a caller waiting on the event gets no result.
        /// </summary>
        public void Install()
        {
            try
            {
                var downloadPath = GetKBurl(windowsBuild, is64Bit, isServer);
                // Every call targets the same fixed file name in the temp directory.
                targetPath = Path.Combine(Path.GetTempPath(), "tlsKBUpdate.msu");
                _downloader.DownloadAsync(downloadPath, targetPath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Nie udało się pobrać poprawki tls");
            }
        }

        private void Downloader_DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                // A failed or cancelled download goes straight to the catch, which reports status
                // 1.
                if (e.Error != null || e.Cancelled)
                    throw new ApplicationException("Nie udało się pobrać poprawki tls", e.Error);
                // The package path is quoted in case the temp directory contains spaces; /quiet
                // and /norestart keep wusa silent and stop it from restarting the machine.
                var arguments = "\"" + targetPath + "\" /quiet /norestart";
                // Runs headless with a 30-minute limit; null means wusa was still running when
                // that limit passed.
                var result = _installer.Install("wusa.exe", arguments, true, 30);
                if (result == null)
                {
                    throw new ApplicationException("Nie udało się zainstalować KB narzędziem wusa.exe - timeout");
                }
                // The registry is set only after wusa installed the update.
                if ((result == 0 || result == 3010 || result == 2359302) && UpdateRegistry())
                {
                    InstallationComplete?.Invoke(this, new InstallationCompletedEventArgs(0));
                }
                else
                {
                    // Reached for any exit code other than the three accepted ones, or when any
                    // registry write fails; the catch turns either case into status 1.
                    throw new ApplicationException("Nie udało się zainstalować KB narzędziem wusa.exe lub ustawić flag w rejestrze");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                InstallationComplete?.Invoke(this, new InstallationCompletedEventArgs(1));
            }
        }

        /// <summary>
        /// Returns early when SchUseStrongCrypto already reads "1", without checking
        /// SystemDefaultTlsVersions. Otherwise both values are written, and the array initializer
        /// runs both SetValue calls before All, so a failure of the first does not skip the second.
        /// </summary>
        public bool EnableTlsForDotNet4()
        {
            var regVal = _registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine,
                               @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319", "SchUseStrongCrypto");
            if (regVal == "1")
            {
                return true;
            }
            bool result = new[]{
                    _registryCheck.SetValue(RegistryHive.LocalMachine,@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319", "SchUseStrongCrypto",1, RegistryValueKind.DWord),
                    _registryCheck.SetValue(RegistryHive.LocalMachine,@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319", "SystemDefaultTlsVersions",1, RegistryValueKind.DWord)
                }.All(p => p);
            if (result)
            {
                _logger.Info("Włączono tls dla dotnet 4");
                return result;
            }
            else
            {
                _logger.Info("Nie udało się włączyć tls dla dotnet 4");
                return result;
            }
        }

        public bool CheckCertificateAuthInstalled()
        {
            // Any non-empty text from the download counts as success; an empty or null result
            // gives false.
            if (string.IsNullOrEmpty(_downloader.DownloadString(ProgramMode.ProductionData)))
            {
                return false;
            }
            return true;
        }

        private bool UpdateRegistry()
        {
            // All ten subkey creations and value writes run in order whatever the earlier results,
            // because the array is built before All is evaluated. The result is true only if every
            // call returned true. 2560 includes the 2048 bit, so a full success makes
            // CheckTlsEnabled return true afterwards.
            bool result = new[]{
                _registryCheck.CreateSubKey(RegistryHive.LocalMachine,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp"),
                _registryCheck.CreateSubKey(RegistryHive.CurrentUser,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp"),
                _registryCheck.SetValue(RegistryHive.LocalMachine,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp","DefaultSecureProtocols",2560,RegistryValueKind.DWord),
                _registryCheck.SetValue(RegistryHive.CurrentUser,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp","DefaultSecureProtocols",2560,RegistryValueKind.DWord),

                _registryCheck.CreateSubKey(RegistryHive.LocalMachine,@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.1\Client"),
                _registryCheck.CreateSubKey(RegistryHive.LocalMachine,@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client"),

                _registryCheck.SetValue(RegistryHive.LocalMachine,@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.1\Client","DisabledByDefault",0,RegistryValueKind.DWord),
                _registryCheck.SetValue(RegistryHive.LocalMachine,@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client","DisabledByDefault",0,RegistryValueKind.DWord),
                _registryCheck.SetValue(RegistryHive.LocalMachine,@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.1\Client","Enabled",1,RegistryValueKind.DWord),
                _registryCheck.SetValue(RegistryHive.LocalMachine,@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client","Enabled",1,RegistryValueKind.DWord)
              }.All(p => p);
            if (result)
            {
                _logger.Info("Włączono tls globalnie dla windows");
                return result;
            }
            else
            {
                _logger.Info("Nie udało się włączyć tls globalnie dla windows");
                return result;
            }
        }

        private bool CheckTlsEnabled()
        {
            var regValue = _registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp", "DefaultSecureProtocols");
            var canParseToInt = int.TryParse(regValue, out int regValueInt);
            // A missing or non-numeric value counts as not enabled.
            if (regValue == null || !canParseToInt) { return false; }
            // Only the 2048 bit matters: 2560 & 2048 = 2048 gives true, while 512 & 2048 = 0 gives
            // false.
            if ((regValueInt & 2048) > 0) { return true; }
            return false;
        }

        /// <summary>
        /// Picks the update package address by build and bitness, with the server flag choosing a
        /// separate branch for build 9200. Any other build throws NotSupportedException, which
        /// Install catches and logs.
        /// </summary>
        private string GetKBurl(string windowsBuild, bool is64bit, bool isServer)
        {
            if (windowsBuild.Equals("6002"))
            {
                if (is64bit) { return "http://storage.example/storage/Dot_Net/windows6.0-kb4056564-v2-x64_173bf5ef3e4cfba4c43899d8db9f25c6dcccab22.msu"; }
                else { return "http://storage.example/storage/Dot_Net/windows6.0-kb4056564-v2-x86_1cf1b27424b4017e5f1341d88b42c463a62e1ac8.msu"; }
            }
            if (windowsBuild.Equals("7601"))
            {
                if (is64bit) { return "http://storage.example/storage/Dot_Net/windows6.1-kb3140245-x64_5b067ffb69a94a6e5f9da89ce88c658e52a0dec0.msu"; }
                else { return "http://storage.example/storage/Dot_Net/windows6.1-kb3140245-x86_cdafb409afbe28db07e2254f40047774a0654f18.msu"; }
            }
            if (windowsBuild.Equals("9200") && !isServer)
            {
                if (is64bit) { return "http://storage.example/storage/Dot_Net/windows8-rt-kb3140245-x64_b589173ad4afdb12b18606b5f84861fcf20010d0.msu"; }
                else { return "http://storage.example/storage/Dot_Net/windows8-rt-kb3140245-x86_d68690bf0bc828ea9368a6e25dc6a9b1b3adf151.msu"; }
            }
            if (windowsBuild.Equals("9200") & isServer)
            {
                return "http://storage.example/storage/Dot_Net/windows8-rt-kb3140245-x64_b589173ad4afdb12b18606b5f84861fcf20010d0.msu";
            }
            throw new NotSupportedException($"Nie znaleziono poprawki dla podanej wersji systemu {windowsBuild} {is64bit} {isServer}");
        }
    }
}
