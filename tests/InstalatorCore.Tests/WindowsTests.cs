/*
 * Tests for the Windows checks, each against registry keys or a local HTTP server. RestartPending
 * is checked with and without the RebootRequired key. TlsEnabler downloads an update through
 * LocalServer acting as a proxy, hands it to InstallationService, and reports back through
 * InstallationComplete. The remaining tests cover the .NET 4 TLS value, the certificate authority
 * check against a live and a dead address, and WindowsService's handling of empty names.
 */
using InstalatorCore.Configuration;
using InstalatorCore.Download;
using InstalatorCore.Instal;
using InstalatorCore.Windows;
using Microsoft.Win32;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace InstalatorCore.Tests
{
    public class WindowsTests
    {
        [Fact]
        public void RestartPending_TrueOnRebootRequired_FalseWhenOnlyAnIgnoredItemMatches()
        {
            const string rebootRequired = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
            const string sessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";
            Registry.LocalMachine.CreateSubKey(rebootRequired).Dispose();
            using (var key = Registry.LocalMachine.CreateSubKey(sessionManager))
                key.SetValue("PendingFileRenameOperations", new[] { @"\??\C:\Ralsavel\kadry.tmp", "" }, RegistryValueKind.MultiString);

            Assert.True(new RestartPending().Check());
            Registry.LocalMachine.DeleteSubKeyTree(rebootRequired);
            Assert.False(new RestartPending().Check());
            Registry.LocalMachine.DeleteSubKeyTree(sessionManager);
        }

        [Fact]
        public void TlsEnabler_Install_DownloadsTheUpdateRunsWusaAndSetsTheRegistry()
        {
            ComponentCheckTests.SetWindows("7601", "Client");
            // Passing false means an absent key does not throw. With the key gone,
            // CheckInstallationRequired is expected to report true at the start.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\WinHttp", false);
            // The default proxy is process-wide, so the old one is restored in finally. While it
            // is replaced, every download goes to LocalServer, which answers with the current
            // value of update.
            var previousProxy = WebRequest.DefaultWebProxy;
            var update = "";
            using (var server = new LocalServer(request => update))
                try
                {
                    WebRequest.DefaultWebProxy = new WebProxy(server.Url);
                    var tlsEnabler = new TlsEnabler(new RegistryCheck(), new Downloader(), new InstallationService());
                    // An AutoResetEvent clears itself after each successful WaitOne, so the second
                    // wait blocks until the second installation finishes.
                    var completed = new AutoResetEvent(false);
                    int? status = null;
                    tlsEnabler.InstallationComplete += (sender, e) => { status = e.Status; completed.Set(); };

                    Assert.True(tlsEnabler.CheckInstallationRequired());
                    // wusa refuses an empty update, and then the registry stays as it was.
                    tlsEnabler.Install();
                    Assert.True(completed.WaitOne(20000));
                    // The first download is empty, so the installer is expected to return 1 and
                    // the check must still say installation is needed.
                    Assert.Equal(1, status);
                    Assert.True(tlsEnabler.CheckInstallationRequired());

                    update = "update";
                    tlsEnabler.Install();

                    Assert.True(completed.WaitOne(20000));
                    Assert.Equal(0, status);
                    // One request per Install call. Because they arrive as proxy requests, each
                    // Url holds the full address of the update file.
                    Assert.Equal(2, server.Requests.Count);
                    Assert.All(server.Requests, p => Assert.StartsWith("http://storage.example/storage/Dot_Net/windows6.1-kb3140245-", p.Url));
                    Assert.False(tlsEnabler.CheckInstallationRequired());
                }
                finally
                {
                    WebRequest.DefaultWebProxy = previousProxy;
                }
        }

        [Fact]
        public void TlsEnabler_DotNet4AndCertificateAuthorityChecks()
        {
            var registryCheck = new RegistryCheck();
            var tlsEnabler = new TlsEnabler(registryCheck, new Downloader(), new InstallationService());
            // ProductionData is shared static state, so it is saved here and restored in finally.
            var previousData = ProgramMode.ProductionData;
            using (var server = new LocalServer(request => "[]"))
                try
                {
                    // The key alone, without the value, must not count as enabled.
                    Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319").Dispose();
                    // EnableTlsForDotNet4 must report success and write SystemDefaultTlsVersions
                    // as "1" under the existing key.
                    Assert.True(tlsEnabler.EnableTlsForDotNet4());
                    Assert.Equal("1", registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319", "SystemDefaultTlsVersions"));
                    ProgramMode.ProductionData = server.Url;
                    // The server answers every request with an empty JSON array, and that counts
                    // as the certificate authority being installed.
                    Assert.True(tlsEnabler.CheckCertificateAuthInstalled());
                    ProgramMode.ProductionData = $"http://127.0.0.1:{TestFiles.FreePort()}/";
                    // A port with nothing listening makes the request fail, and the check must
                    // then return false rather than throw.
                    Assert.False(tlsEnabler.CheckCertificateAuthInstalled());
                }
                finally
                {
                    ProgramMode.ProductionData = previousData;
                }
        }

        [Fact]
        public void WindowsService_EmptyNamesGiveNothing()
        {
            // Each call gets an empty or null name and must return null, false or Undefined
            // instead of throwing.
            Assert.Null(WindowsService.GetSqlService(""));
            Assert.Null(WindowsService.GetServiceByName(null));
            Assert.False(WindowsService.ChangeStartupMode(null, WindowsService.ServiceStartMode.Automatic));
            Assert.Equal(WindowsService.ServiceStartMode.Undefined, WindowsService.GetSqlServiceStartMode(null, new RegistryCheck()));
        }
    }
}
