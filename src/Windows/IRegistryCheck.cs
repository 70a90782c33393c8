/*
 * Registry helper contract: find installed products by upgrade code, read single values, whole
 * subkeys or multi-string values, test whether keys, values or any subkeys exist, and write values
 * or create subkeys. Methods taking a RegistryHive choose the root explicitly; the others take
 * only a subkey path, so their root is left to the implementation.
 */
using InstalatorCore.Components;
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace InstalatorCore.Windows
{
    public interface IRegistryCheck
    {
        /// <summary>
        /// UpgradeCode=GUID zaczyna się od <b>wielkiej</b> litery
        /// </summary>
        /// <param name="upgradeCode">Guid</param>
        IEnumerable<ProductDetails> GetProductDetailsByUpgradeCode(Guid upgradeCode);
        string GetRegistryKeyValue(RegistryHive registryHive, string subKey, string valueName);
        Dictionary<string, string> GetRegistrySubKeyAllValues(string subkey);
        List<string> GetRegistrySubKeyAllKeys(string subkey);
        bool ValueExists(string subkey, string valueName);
        bool KeyExists(string subkey);
        bool AnySubKeysExist(string subkey);
        bool SetValue(RegistryHive registryHive, string subkey, string valueName, object value, RegistryValueKind registryValueKind);
        string[] GetMultiString(RegistryHive registryHive, string subkey, string valueName);
        bool CreateSubKey(RegistryHive registryHive, string subkey);
    }
}
