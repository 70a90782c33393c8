using InstalatorCore.Components;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace InstalatorCore.Windows
{
    /// <summary>
    /// Reads and writes the registry in the 64-bit view on a 64-bit OS, else in the 32-bit view.
    /// Members without a RegistryHive use HKLM.
    /// </summary>
    public class RegistryCheck : IRegistryCheck
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private const string UpgradeCodesPath = @"SOFTWARE\Classes\Installer\UpgradeCodes\";

        public IEnumerable<ProductDetails> GetProductDetailsByUpgradeCode(Guid upgradeCode)
        {
            // Each value under the packed upgrade code is named by the packed code of a related product.
            return GetRegistrySubKeyAllValues(UpgradeCodesPath + Pack(upgradeCode))
                .Select(p => new ProductDetails(new Guid(Pack(new Guid(p.Key)))))
                .Where(p => p.IsInstalled)
                .ToList();
        }

        /// <summary>
        /// Windows Installer's packed form: the first three GUID groups reversed, each byte of the
        /// last eight nibble-swapped. Packing a packed code gives the original again.
        /// </summary>
        private static string Pack(Guid guid)
        {
            var hex = guid.ToString("N").ToUpperInvariant();
            var packed = new string(hex.Substring(0, 8).Reverse().ToArray())
                + new string(hex.Substring(8, 4).Reverse().ToArray())
                + new string(hex.Substring(12, 4).Reverse().ToArray());
            for (int i = 16; i < 32; i += 2)
                packed += hex[i + 1].ToString() + hex[i];
            return packed;
        }

        /// <summary>
        /// Null when the key or the value is missing.
        /// </summary>
        public string GetRegistryKeyValue(RegistryHive registryHive, string subKey, string valueName)
            => Read(registryHive, subKey, key => AsString(key.GetValue(valueName)), null);

        public Dictionary<string, string> GetRegistrySubKeyAllValues(string subkey)
            => Read(RegistryHive.LocalMachine, subkey,
                key => key.GetValueNames().ToDictionary(p => p, p => AsString(key.GetValue(p))),
                new Dictionary<string, string>());

        private static string AsString(object value)
            => value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);

        public List<string> GetRegistrySubKeyAllKeys(string subkey)
            => Read(RegistryHive.LocalMachine, subkey, key => key.GetSubKeyNames().ToList(), new List<string>());

        public bool ValueExists(string subkey, string valueName)
            => Read(RegistryHive.LocalMachine, subkey, key => key.GetValue(valueName) != null, false);

        public bool KeyExists(string subkey)
            => Read(RegistryHive.LocalMachine, subkey, key => true, false);

        public bool AnySubKeysExist(string subkey)
            => Read(RegistryHive.LocalMachine, subkey, key => key.SubKeyCount > 0, false);

        public string[] GetMultiString(RegistryHive registryHive, string subkey, string valueName)
            => Read(registryHive, subkey, key => key.GetValue(valueName) as string[], null);

        public bool SetValue(RegistryHive registryHive, string subkey, string valueName, object value, RegistryValueKind registryValueKind)
            => Write(registryHive, subkey, key => key.SetValue(valueName, value, registryValueKind));

        public bool CreateSubKey(RegistryHive registryHive, string subkey)
            => Write(registryHive, subkey, key => { });

        private static RegistryKey OpenBaseKey(RegistryHive registryHive)
            => RegistryKey.OpenBaseKey(registryHive, OSHelper.Is64BitOperatingSystem() ? RegistryView.Registry64 : RegistryView.Registry32);

        /// <summary>
        /// Gives missing when the key does not exist.
        /// </summary>
        private static T Read<T>(RegistryHive registryHive, string subkey, Func<RegistryKey, T> read, T missing)
        {
            using (var baseKey = OpenBaseKey(registryHive))
            using (var key = baseKey.OpenSubKey(subkey))
                return key == null ? missing : read(key);
        }

        /// <summary>
        /// Creates the key when needed; false, logged, when it cannot be created or written.
        /// </summary>
        private static bool Write(RegistryHive registryHive, string subkey, Action<RegistryKey> write)
        {
            try
            {
                using (var baseKey = OpenBaseKey(registryHive))
                using (var key = baseKey.CreateSubKey(subkey))
                {
                    write(key);
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Nie udało się zapisać do rejestru {registryHive}\\{subkey} {e.Message}");
                return false;
            }
        }
    }
}
