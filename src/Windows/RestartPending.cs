/*
 * Decides whether Windows is waiting for a restart by checking a fixed list of registry markers.
 * Each RestartPendingItem pairs a key path and a value name with one of the private test methods,
 * which read the registry through a shared RegistryCheck, and an item may be marked as ignored.
 * Check runs the items in list order and returns true at the first match that is not ignored,
 * logging which key and test matched; matches on ignored items are only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using NLog;

namespace InstalatorCore.Windows
{
    public class RestartPending
    {
        /// <summary>
        /// Shared by every test method; it is created along with this object and never replaced.
        /// </summary>
        private readonly RegistryCheck registryCheck = new RegistryCheck();
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public bool Check()
        {
            // The result is true exactly when some non-ignored item matches, so the order only
            // decides which match is logged and where the loop stops.
            foreach (var item in new List<RestartPendingItem>
            {
                new RestartPendingItem(@"SOFTWARE\Microsoft\Updates", "UpdateExeVolatile", ValueNonZero),
                new RestartPendingItem(@"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations", MultiStringAnyValues, ignore: true),
                new RestartPendingItem(@"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations2", ValueExists, ignore: true),

                new RestartPendingItem(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired", null, KeyExists),
                new RestartPendingItem(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\PostRebootReporting", null, KeyExists),

                new RestartPendingItem(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "DVDRebootSignal", ValueExists),

                new RestartPendingItem(@"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", null, KeyExists, ignore: true),
                new RestartPendingItem(@"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootInProgress", null, KeyExists),
                new RestartPendingItem(@"Software\Microsoft\Windows\CurrentVersion\Component Based Servicing\PackagesPending", null, KeyExists),

                new RestartPendingItem(@"SOFTWARE\Microsoft\ServerManager\CurrentRebootAttempts", null, KeyExists),

                new RestartPendingItem(@"SYSTEM\CurrentControlSet\Services\Netlogon", "JoinDomain", ValueExists),
                new RestartPendingItem(@"SYSTEM\CurrentControlSet\Services\Netlogon", "AvoidSpnSet", ValueExists),

                new RestartPendingItem(@"SYSTEM\CurrentControlSet\Control\ComputerName\ActiveComputerName", "ComputerName", CurrentComputerNameDifferent)
            })
            {
                // KeyExists items carry a null value name, and their test never reads it.
                if (item.Operation(item.Key, item.Value))
                {
                    if (!item.Ignore)
                    {
                        // Operation.Method.Name gives the test method's name, for example
                        // KeyExists, so the log shows which kind of check fired.
                        _logger.Info($"Wymagany restart na podstawie klucza {item.Key}\\{item.Value} i operacji {item.Operation.Method.Name}");
                        return true;
                    }
                    else
                    {
                        // Ignored items still run their test, so their markers get logged, but
                        // they never stop the loop.
                        _logger.Info($"Zignorowano restart na podstawie klucza {item.Key}\\{item.Value} i operacji {item.Operation.Method.Name}");
                    } 
                }
            }
            return false;
        }

        private bool ValueNonZero(string key, string value)
        {
            var registryValue = registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, key, value);
            // An empty value, a missing one or exactly "0" means no restart; "1" gives true, and
            // so would any other text, such as "00".
            if (!string.IsNullOrEmpty(registryValue) && registryValue != "0") return true;
            return false;
        }

        private bool ValueExists(string key, string value)
        {
            // Any non-empty text counts, whatever the value holds.
            if (!string.IsNullOrEmpty(registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, key, value))) return true;
            return false;
        }

        private bool KeyExists(string key, string value)
        {
            // Only the key path is checked; the value argument goes unused so that the method fits
            // the Func signature.
            return registryCheck.KeyExists(key);
        }

        private bool MultiStringAnyValues(string key, string value)
        {
            // A null result means there is no value, and an empty sequence also returns false, so
            // only a list with at least one entry reports pending renames.
            var values = registryCheck.GetMultiString(RegistryHive.LocalMachine, key, value);
            if(values != null)
            {
                var list = values.ToList();
                if (list != null && list.Count() > 0)
                {
                    var sb = new StringBuilder();
                    // Entries are appended with no separator, and null entries as empty text, only
                    // to build the log line.
                    list.ForEach(item => sb.Append(item ?? ""));
                    _logger.Info($"Wykryto elementy w PendingFileRenameOperations {sb}");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ignores both arguments and reads the configured and active ComputerName values itself;
        /// the item's key and value appear only in the log.
        /// </summary>
        private bool CurrentComputerNameDifferent(string key, string value)
        {
            var computerName = registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName", "ComputerName");
            var activeComputerName = registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\ComputerName\ActiveComputerName", "ComputerName");
            // Both names must be present. The != comparison is ordinal and case-sensitive, so
            // names that differ only in case also report a restart.
            if (!string.IsNullOrEmpty(computerName) && !string.IsNullOrEmpty(activeComputerName) && computerName != activeComputerName) return true;
            return false;
        }

        /// <summary>
        /// The three-argument constructor leaves Ignore false, so only items built with ignore:
        /// true are skipped.
        /// </summary>
        private class RestartPendingItem
        {
            public bool Ignore { get; set; }
            public string Key { get; set; }
            public string Value { get; set; }
            public Func<string, string, bool> Operation { get; set; }

            public RestartPendingItem(string key, string value, Func<string, string, bool> operation)
            {
                this.Key = key;
                this.Value = value;
                this.Operation = operation;
            }
            
            public RestartPendingItem(string key, string value, Func<string, string, bool> operation, bool ignore)
            {
                this.Key = key;
                this.Value = value;
                this.Operation = operation;
                this.Ignore = ignore;
            }
        }
    }
}
