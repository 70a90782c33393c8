/*
 * Thin helpers over the OS for installer checks: bitness, the Windows build and edition from HKLM,
 * running processes, the Downloads folder and TCP ports in use.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace InstalatorCore.Windows
{
    public static class OSHelper
    {
        private const string CurrentVersionPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        public static bool Is64BitOperatingSystem() => Environment.Is64BitOperatingSystem;

        /// <summary>
        /// Empty when the build is not in the registry.
        /// </summary>
        public static string GetWindowsBuild() => CurrentVersionValue("CurrentBuildNumber");

        /// <summary>
        /// A missing InstallationType reads as an empty string, so it counts as not a server.
        /// </summary>
        public static bool IsWindowsServer() => CurrentVersionValue("InstallationType").Contains("Server");

        private static string CurrentVersionValue(string valueName)
            => new RegistryCheck().GetRegistryKeyValue(RegistryHive.LocalMachine, CurrentVersionPath, valueName) ?? "";

        /// <summary>
        /// Matches the process name without its extension; an empty array means nothing is running.
        /// </summary>
        public static Process[] CheckProcessRunning(string name) => Process.GetProcessesByName(name);

        public static string GetDownloadsPath()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        /// <summary>
        /// True when no TCP listener on this machine holds the port.
        /// </summary>
        public static bool CheckPortIsAvailable(int port)
            => !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(p => p.Port == port);
    }
}
