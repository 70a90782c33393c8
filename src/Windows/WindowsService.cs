/*
 * Finds Windows services and reads or changes how they start. The lookups call
 * ServiceController.GetServices and return the first service whose display name or service name
 * contains the search text, ignoring case; GetSqlService builds the SQL Server display name from
 * an instance name. The start mode is read from the service's Start value in the registry through
 * an IRegistryCheck. It is changed through the nested ServiceHelper, which calls the Service
 * Control Manager functions in advapi32 directly.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Runtime.InteropServices;

namespace InstalatorCore.Windows
{
    public static class WindowsService
    {
        /// <summary>
        /// Numbers 2, 3 and 4 match the registry Start values and the start types passed to
        /// ChangeServiceConfig; AutomaticDelayed is set as 2 with the delayed-start flag. 0 marks an
        /// unreadable mode.
        /// </summary>
        public enum ServiceStartMode
        {
            Undefined = 0,
            AutomaticDelayed = 1,
            Automatic = 2,
            Manual = 3,
            Disabled = 4
        }

        public static ServiceController[] GetAllServices()
        {
            return ServiceController.GetServices();
        }

        public static ServiceController GetServiceByDisplayName(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return null;
            var services = ServiceController.GetServices();
            // A substring match, not equality: searching "Print" returns the first service whose
            // display name contains it anywhere, in GetServices order.
            if (services != null) return services.Where(p => p.DisplayName.IndexOf(displayName, StringComparison.InvariantCultureIgnoreCase) >= 0).FirstOrDefault();
            return null;
        }

        public static ServiceController GetServiceByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var services = ServiceController.GetServices();
            // Same substring rule, applied to the service key name; null or empty input returns
            // null before any services are listed.
            if (services != null) return services.Where(p => p.ServiceName.IndexOf(name, StringComparison.InvariantCultureIgnoreCase) >= 0).FirstOrDefault();
            return null;
        }


        public static ServiceController GetSqlService(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName)) return null;
            // For instance EXPRESS this searches for display names containing "SQL Server
            // (EXPRESS)".
            return GetServiceByDisplayName($"SQL Server ({instanceName})");
        }

        public static ServiceStartMode GetSqlServiceStartMode(ServiceController serviceController, IRegistryCheck registryCheck)
        {
            if(serviceController != null && registryCheck != null)
            {
                // Start is stored as a number, and its text, for example "3", is parsed by
                // Enum.TryParse into Manual. The delayed-start flag is a separate setting that
                // this does not read.
                var startValue = registryCheck.GetRegistryKeyValue(Microsoft.Win32.RegistryHive.LocalMachine, $"SYSTEM\\CurrentControlSet\\Services\\{serviceController.ServiceName}", "Start");
                ServiceStartMode mode;
                if(!string.IsNullOrEmpty(startValue) && Enum.TryParse(startValue, out mode)) return mode;
            }
            // Null arguments, a missing Start value or text that does not parse all give
            // Undefined.
            return ServiceStartMode.Undefined;
        }

        public static bool ChangeStartupMode(ServiceController serviceController, ServiceStartMode serviceStartMode)
        {
            // Returns false only for a null controller; failures inside the helper surface as
            // ExternalException, not as false.
            if (serviceController == null) return false;
            return ServiceHelper.ChangeStartMode(serviceController, serviceStartMode);
        }

        private static class ServiceHelper
        {
            /// <summary>
            /// Passing SERVICE_NO_CHANGE for a ChangeServiceConfig number leaves that setting as it
            /// is.
            /// </summary>
            private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
            private const uint SERVICE_QUERY_CONFIG = 0x00000001;
            private const uint SERVICE_CHANGE_CONFIG = 0x00000002;
            private const uint SC_MANAGER_ALL_ACCESS = 0x000F003F;
            /// <summary>
            /// Info level that selects SERVICE_DELAYED_AUTO_START_INFO for ChangeServiceConfig2.
            /// </summary>
            private const uint SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;

            [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool ChangeServiceConfig(IntPtr hService,
                UInt32 nServiceType, UInt32 nStartType, UInt32 nErrorControl, string lpBinaryPathName,
                string lpLoadOrderGroup, IntPtr lpdwTagId, [In] char[] lpDependencies, string lpServiceStartName,
                string lpPassword, string lpDisplayName);

            /// <summary>
            /// lpInfo points to SERVICE_DELAYED_AUTO_START_INFO, whose only field is a BOOL.
            /// </summary>
            [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", CharSet = CharSet.Unicode, SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            private static extern bool ChangeServiceConfig2(IntPtr hService, uint dwInfoLevel, ref int lpInfo);

            [DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName,
                uint dwDesiredAccess);

            [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr OpenSCManager(string machineName, string databaseName,
                uint dwAccess);

            [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
            public static extern int CloseServiceHandle(IntPtr hSCObject);

            public static bool ChangeStartMode(ServiceController svc, ServiceStartMode mode)
            {
                // Null machine and database names open the local Service Control Manager's active
                // database.
                var scManagerHandle = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                if (scManagerHandle == IntPtr.Zero)
                    throw new ExternalException("Open Service Manager Error");

                // Asks for query and change-config rights; the name used is the controller's
                // service name, not its display name.
                var serviceHandle = OpenService(
                    scManagerHandle,
                    svc.ServiceName,
                    SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);

                if (serviceHandle == IntPtr.Zero)
                {
                    // The manager handle is closed before throwing so that it is not left open.
                    CloseServiceHandle(scManagerHandle);
                    throw new ExternalException("Open Service Error");
                }

                // Only the start type changes. The cast sends the enum number straight through as
                // the Win32 start type, except AutomaticDelayed, which is automatic start with the
                // delayed flag set below.
                var result = ChangeServiceConfig(
                    serviceHandle,
                    SERVICE_NO_CHANGE,
                    mode == ServiceStartMode.AutomaticDelayed ? (uint)ServiceStartMode.Automatic : (uint)mode,
                    SERVICE_NO_CHANGE,
                    null,
                    null,
                    IntPtr.Zero,
                    null,
                    null,
                    null,
                    null);
                // 1 is the BOOL true written into the delayed-start structure; it is sent only
                // when the first call succeeded and delayed mode was requested.
                var delayed = 1;
                if (result && mode == ServiceStartMode.AutomaticDelayed)
                    result = ChangeServiceConfig2(serviceHandle, SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ref delayed);

                if (result == false)
                {
                    // The last error is read before CloseServiceHandle runs, so those calls cannot
                    // overwrite it.
                    var nError = Marshal.GetLastWin32Error();
                    CloseServiceHandle(serviceHandle);
                    CloseServiceHandle(scManagerHandle);
                    var win32Exception = new System.ComponentModel.Win32Exception(nError);
                    throw new ExternalException("Could not change service start type: "
                        + win32Exception.Message);
                }

                CloseServiceHandle(serviceHandle);
                CloseServiceHandle(scManagerHandle);

                // Reaching this line means result is true, so success always returns true and
                // failure always throws.
                return result;
            }
        }
    }
}
