/*
 * Exercises ComponentCheck against the real local-machine registry and file system. Each test
 * writes the registry values or files that a check reads, then asserts which versions count as
 * installed or installable. Installed is found either through the Windows Installer upgrade-code
 * tables or through check commands, and any single matching command is enough. Installability
 * compares the build the registry reports with the build of the WindowsType that a requirement
 * refers to by id.
 */
using InstalatorCore.Components;
using InstalatorCore.Components.DatabaseEntities;
using InstalatorCore.Components.DatabaseEntities.Types;
using InstalatorCore.Windows;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace InstalatorCore.Tests
{
    public class ComponentCheckTests
    {
        private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private readonly ComponentCheck componentCheck = new ComponentCheck(new RegistryCheck());

        /// <summary>
        /// Writes the two values that OSHelper reads for the build and the edition; other test
        /// classes can call it because it is internal static.
        /// </summary>
        internal static void SetWindows(string build, string installationType)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(CurrentVersion))
            {
                key.SetValue("CurrentBuildNumber", build);
                key.SetValue("InstallationType", installationType);
            }
        }

        private static CheckCommand Command(int type, string path, string valueName, string result = null, string comparision = null)
            => new CheckCommand { CommandTypeId = type, CommandPath = path, CommandValueName = valueName, CommandResult = result, Comparision = comparision };

        [Fact]
        public void CheckInstalled_ByUpgradeCodeAndByRegistryCheckCommand()
        {
            // Windows Installer keeps codes packed: {12345678-ABCD-EF01-2345-6789ABCDEF01} becomes
            // 87654321DCBA10FE32547698BADCFE10.
            var productCode = new Guid("0A1B2C3D-4E5F-6071-8293-A4B5C6D7E8F9");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes\87654321DCBA10FE32547698BADCFE10"))
                key.SetValue("D3C2B1A0F5E4170628394A5B6C7D8E9F", "");
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode.ToString("B")))
            {
                key.SetValue("DisplayName", "Ralsavel Kadry");
                // Stored as a DWORD: the top byte 0x0A gives major 10, the next byte 0x02 gives
                // minor 2, and the low word 0x0304 gives build 772, as asserted below.
                key.SetValue("Version", 0x0A020304);
            }
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Ralsavel\Kadry"))
                key.SetValue("Version", "2.1.0");

            var byUpgradeCode = componentCheck.CheckInstalled(new ComponentVersion { UpgradeCode = new Guid("12345678-ABCD-EF01-2345-6789ABCDEF01") }).Single();
            var byCommand = componentCheck.CheckInstalled(new ComponentVersion
            {
                VersionNumber = "2.1.0",
                CheckCommand = new List<CheckCommand> { Command(3, @"SOFTWARE\Ralsavel\Kadry", "Version", "2.0.0", "GE") }
            }).Single();

            Assert.Equal(productCode, byUpgradeCode.Id);
            Assert.Equal("Ralsavel Kadry", byUpgradeCode.DisplayName);
            Assert.Equal(new Version(10, 2, 772), byUpgradeCode.Version);
            Assert.True(byCommand.IsInstalled);
            Assert.Equal("2.1.0", byCommand.DisplayVersion);
            // 2.1.0 LT 10.0 holds only when compared as versions; as ordinal strings, the leading
            // 2 sorts after the 1.
            Assert.Single(componentCheck.CheckInstalled(new ComponentVersion { CheckCommand = new List<CheckCommand> { Command(3, @"SOFTWARE\Ralsavel\Kadry", "Version", "10.0", "LT") } }));
            // An upgrade code with no registry entry yields no result.
            Assert.Empty(componentCheck.CheckInstalled(new ComponentVersion { UpgradeCode = Guid.NewGuid() }));
        }

        [Fact]
        public void CheckInstalled_CommandsAreOred_AndUnmatchedOnesGiveNothing()
        {
            var file = Path.Combine(TestFiles.NewFolder(), "kadry.exe");
            File.WriteAllText(file, "");
            var failing = Command(3, @"SOFTWARE\Ralsavel\Missing", "Version", "1.0", "EQ");

            // Type 4 checks a file. The registry command fails, but the existing file matches, and
            // one match is enough.
            Assert.Single(componentCheck.CheckInstalled(new ComponentVersion { CheckCommand = new List<CheckCommand> { failing, Command(4, file, "Exists") } }));
            // The registry command fails and the file does not exist, so no command matches and
            // there is no result.
            Assert.Empty(componentCheck.CheckInstalled(new ComponentVersion { CheckCommand = new List<CheckCommand> { failing, Command(4, file + ".old", "Exists") } }));
            // A Size check without an expected result does not match.
            Assert.Empty(componentCheck.CheckInstalled(new ComponentVersion { CheckCommand = new List<CheckCommand> { Command(4, file, "Size") } }));
            // A version check on a missing file does not match.
            Assert.Empty(componentCheck.CheckInstalled(new ComponentVersion { CheckCommand = new List<CheckCommand> { Command(4, file + ".old", "Version", "1.0", "GE") } }));
        }

        [Fact]
        public void IsInstallable_RefusesABuildUnderDesktopOSMin()
        {
            SetWindows("7601", "Client");
            // DesktopOSMin and ServerOSMin refer to WindowsType ids, which map to builds: 2 is
            // 7601 and 3 is 10240.
            var windowsTypes = new List<WindowsType> { new WindowsType { Id = 2, WindowsTypeBuild = "7601" }, new WindowsType { Id = 3, WindowsTypeBuild = "10240" } };
            ComponentVersion Version(int desktopOSMin, bool win64) => new ComponentVersion { Requirement = new Requirement { DesktopOSMin = desktopOSMin, Win32 = true, Win64 = win64 } };

            // Id 3 requires build 10240, while the machine reports 7601.
            Assert.False(componentCheck.IsInstallable(Version(3, true), windowsTypes));
            Assert.True(componentCheck.IsInstallable(Version(2, true), windowsTypes));
            // With Win64 false, the version is installable only when the OS is 32-bit.
            Assert.Equal(!Environment.Is64BitOperatingSystem, componentCheck.IsInstallable(Version(2, false), windowsTypes));
            SetWindows("10240", "Client");
            // A new ComponentCheck is built after the registry change, so it reads build 10240.
            Assert.True(new ComponentCheck(new RegistryCheck()).IsInstallable(Version(3, true), windowsTypes));
        }

        [Fact]
        public void IsInstallable_OnAServerTakesTheServerLimits()
        {
            SetWindows("7601", "Server");
            var windowsTypes = new List<WindowsType> { new WindowsType { Id = 2, WindowsTypeBuild = "7601" }, new WindowsType { Id = 4, WindowsTypeBuild = "9200" } };

            // On a Server edition only ServerOSMin counts: id 4 requires 9200 and the build is
            // 7601, although DesktopOSMin 2 alone would pass.
            Assert.False(componentCheck.IsInstallable(new ComponentVersion { Requirement = new Requirement { DesktopOSMin = 2, ServerOSMin = 4, Win32 = true, Win64 = true } }, windowsTypes));
        }

        [Fact]
        public void FindRunningProcess_FindsTheProcessNamedBySymbol()
        {
            var current = Process.GetCurrentProcess();

            // The symbol is the current process name with RALSAVEL in front, and it still finds
            // that process.
            var found = componentCheck.FindRunningProcess(new Component { Symbol = "RALSAVEL" + current.ProcessName });

            Assert.Contains(found, p => p.Id == current.Id);
        }
    }
}
