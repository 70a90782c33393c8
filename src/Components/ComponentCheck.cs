/*
 * Decides whether a component version is already present on the machine, whether it may be
 * installed on the running Windows, and which processes belong to a component. CheckInstalled
 * prefers the version's upgrade code, which it looks up through the injected registryCheck.
 * Otherwise it runs the version's check commands in order, and each command reads a registry value
 * or a file and ends in CompareResultValue. IsInstallable reads the OS bitness, build and server
 * flag on its first call, caches them in three nullable fields for the life of the instance, and
 * tests them against the version's Requirement.
 */
using InstalatorCore.Components.DatabaseEntities;
using InstalatorCore.Components.DatabaseEntities.Types;
using InstalatorCore.Extensions;
using InstalatorCore.Windows;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace InstalatorCore.Components
{
    public class ComponentCheck : IComponentCheck
    {
        /// <summary>
        /// Values of CheckCommand.CommandTypeId handled by CheckInstalled. A command with any other
        /// id is skipped in effect, because checkResult can only be false when the next command
        /// starts.
        /// </summary>
        private const int LocalRegistryCommandTypeId = 3;
        private const int LocalCommandTypeId = 4;
        private const int ClassesRootCommandTypeId = 5;

        private readonly IRegistryCheck registryCheck;
        /// <summary>
        /// OS facts cached by IsInstallable; null means not read yet, and all three are filled
        /// together.
        /// </summary>
        private bool? _os64bit;
        private int? _osBuild;
        private bool? _osServer;

        public ComponentCheck(IRegistryCheck registryCheck)
        {
            this.registryCheck = registryCheck;
        }

        /// <summary>
        /// An upgrade code takes precedence: its registry result is returned as is and the check
        /// commands are ignored. Otherwise the commands act as alternatives, so the first one that
        /// matches yields a single ProductDetails built from the version's description and number.
        /// A null version, no commands or no match yields an empty list.
        /// </summary>
        public IEnumerable<ProductDetails> CheckInstalled(ComponentVersion version)
        {
            if (version == null)
                return new List<ProductDetails>();

            if (version.UpgradeCode.HasValue)
            {
                return registryCheck.GetProductDetailsByUpgradeCode(version.UpgradeCode.Value);
            }
            else if (version.CheckCommand != null && version.CheckCommand.Any())
            {
                bool checkResult = false;
                foreach (var checkCommand in version.CheckCommand)
                {
                    if (checkCommand.CommandTypeId == LocalRegistryCommandTypeId)
                    {
                        checkResult = CheckProgramInstalledRegistry(
                            RegistryHive.LocalMachine,
                            checkCommand.CommandPath,
                            checkCommand.CommandValueName,
                            checkCommand.CommandResult,
                            checkCommand.Comparision
                        );
                    }
                    else if (checkCommand.CommandTypeId == LocalCommandTypeId)
                    {
                        checkResult = CheckProgramInstalledPath(checkCommand.CommandPath, checkCommand.CommandResult, checkCommand.CommandValueName, checkCommand.Comparision);
                    }
                    else if (checkCommand.CommandTypeId == ClassesRootCommandTypeId)
                    {
                        checkResult = CheckProgramInstalledRegistry(
                        RegistryHive.ClassesRoot,
                        checkCommand.CommandPath,
                        checkCommand.CommandValueName,
                        checkCommand.CommandResult,
                        checkCommand.Comparision);
                    }

                    if (checkResult)
                    {
                        return new List<ProductDetails> { new ProductDetails(version.Description, version.VersionNumber, checkResult) };
                    }
                }
            }

            return new List<ProductDetails>();
        }

        /// <summary>
        /// Reads the named value under subKey in the given hive through registryCheck; a null or
        /// empty result makes CompareResultValue return false.
        /// </summary>
        public bool CheckProgramInstalledRegistry(RegistryHive registryHive, string subKey, string valueName, string value, string comparision)
        {
            var installedValue = registryCheck.GetRegistryKeyValue(registryHive, subKey, valueName);
            return CompareResultValue(installedValue, value, comparision);
        }

        /// <summary>
        /// commandValue picks the mode. "Version" compares the file's ProductVersion with
        /// commandResult using comparision. "Exists" only tests that the file is there and ignores
        /// commandResult and comparision. Any other text gives false. Environment variables in
        /// commandPath, as in %ProgramFiles%\App\app.exe, are expanded first.
        /// </summary>
        public bool CheckProgramInstalledPath(string commandPath, string commandResult, string commandValue, string comparision)
        {
            var expandedPath = Environment.ExpandEnvironmentVariables(commandPath);
            FileInfo fileInfo = new FileInfo(expandedPath);
            if (commandValue == "Version")
            {
                // ProductVersion is null for a missing file and may be null or empty for files
                // without version resources; CompareResultValue then returns false.
                var productVersion = fileInfo.Exists ? FileVersionInfo.GetVersionInfo(expandedPath).ProductVersion : null;
                return CompareResultValue(productVersion, commandResult, comparision);
            }
            else if (commandValue == "Exists")
            {
                return fileInfo.Exists;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false for a null version and true when the version has no Requirement. Build
        /// bounds come from the Requirement's server or desktop accessors for the given
        /// windowsTypes, and a maximum of 0 means no upper bound.
        /// </summary>
        public bool IsInstallable(ComponentVersion version, List<WindowsType> windowsTypes)
        {
            if (version == null)
                return false;

            if (_osBuild == null || _os64bit == null || _osServer == null)
            {
                _os64bit = OSHelper.Is64BitOperatingSystem();
                // A build that does not parse as int is cached as 0, which fails any positive
                // minimum build.
                int.TryParse(OSHelper.GetWindowsBuild(), out int buildNumber);
                _osBuild = buildNumber;
                _osServer = OSHelper.IsWindowsServer();
            }

            if (version.Requirement != null)
            {
                var serverOSMinBuild = version.Requirement.GetServerOSMinBuild(windowsTypes);
                var serverOSMaxBuild = version.Requirement.GetServerOSMaxBuild(windowsTypes);
                var desktopOSMinBuild = version.Requirement.GetDesktopOSMinBuild(windowsTypes);
                var desktopOSMaxBuild = version.Requirement.GetDesktopOSMaxBuild(windowsTypes);
                if (_osServer == true)
                {
                    // Because && binds tighter than ||, and _os64bit is true or false here, both
                    // halves reduce to one rule: reject when the minimum exceeds the build or a
                    // positive maximum is below it. Example: build 17763 with min 14393 and max 0
                    // passes, while min 20348 rejects.
                    if (_os64bit == true && serverOSMinBuild > _osBuild || (serverOSMaxBuild > 0 && serverOSMaxBuild < _osBuild) ||
                       (_os64bit == false && serverOSMinBuild > _osBuild || (serverOSMaxBuild > 0 && serverOSMaxBuild < _osBuild)))
                        return false;
                    else if (((_os64bit == true && version.Requirement.Win64 != true)) ||
                             ((_os64bit == false && version.Requirement.Win32 != true)))
                        return false;
                }
                else
                {
                    // Same range test as for servers, using the desktop bounds.
                    if (_os64bit == true && desktopOSMinBuild > _osBuild || (desktopOSMaxBuild > 0 && desktopOSMaxBuild < _osBuild) ||
                       (_os64bit == false && desktopOSMinBuild > _osBuild || (desktopOSMaxBuild > 0 && desktopOSMaxBuild < _osBuild)))
                        return false;
                    else if (((_os64bit == true && version.Requirement.Win64 != true)) ||
                             ((_os64bit == false && version.Requirement.Win32 != true)))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Process name is the symbol with "RALSAVEL" removed, except MOBILE, which maps to
        /// "Konsola".
        /// </summary>
        public Process[] FindRunningProcess(Component component)
        {
            var symbol = component.Symbol.Replace("RALSAVEL", "");
            if (symbol == "MOBILE") symbol = "Konsola";
            return OSHelper.CheckProcessRunning(symbol);
        }
        /// <summary>
        /// Two version numbers compare by number, so "10.0" sorts after "9.0"; any other values
        /// compare as text.
        /// </summary>
        private bool CompareResultValue(string value, string expected, string comparision)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // Both strings must parse as System.Version to compare by number, which needs at
                // least a major and a minor part. "10" and "9" fail that test and compare as text,
                // so "10" sorts first. Between versions, missing parts count lower, so "1.0" is LT
                // "1.0.0".
                var result = Version.TryParse(value, out var valueVersion) && Version.TryParse(expected, out var expectedVersion)
                    ? valueVersion.CompareTo(expectedVersion)
                    : string.Compare(value, expected, StringComparison.InvariantCultureIgnoreCase);
                // Operator codes are matched exactly and case-sensitively, so "lt" gives false.
                switch (comparision)
                {
                    case "LT": //<
                        // Only -1 and 1 are tested, matching what the comparisons return here; an
                        // unknown operator or empty value gives false.
                        return result == -1;
                    case "GT": //>
                        return result == 1;
                    case "EQ": //==
                        return result == 0;
                    case "LE": //<=
                        return result <= 0;
                    case "GE": //>=
                        return result >= 0;
                }
            }

            return false;
        }
    }
}
