/*
 * Builds a SqlInstance for one SQL Server instance from the registry. GetAllProperties reads every
 * value under four subkeys of SOFTWARE\Microsoft\Microsoft SQL Server\<instanceName> through the
 * injected registryCheck and merges them into one dictionary, keeping the first value seen for
 * each name. AssignProperties then looks up each SqlInstance property by its own name and converts
 * the text leniently. A missing or malformed value leaves an empty string, 0, false or an empty
 * Guid.
 */
using InstalatorCore.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using static InstalatorCore.Sql.SqlInstanceStatus;

namespace InstalatorCore.Sql
{
    public class SqlInstanceFactory
    {
        private readonly IRegistryCheck registryCheck;
        private const string MicrosoftSqlServerPath = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
        private const string SetupRegistryPath = @"\Setup";
        private const string SuperSocketNetLibTcp = @"\MSSQLServer\SuperSocketNetLib\Tcp";
        private const string IPAll = @"\MSSQLServer\SuperSocketNetLib\Tcp\IPAll";
        private const string MsSqlServer = @"\MSSQLServer";

        public SqlInstanceFactory(IRegistryCheck registryCheck)
        {
            this.registryCheck = registryCheck;
        }

        /// <summary>
        /// instanceName must be the subkey name under the SQL Server key, since it is appended to
        /// the path as is. The result carries the registry InstanceName if one is present, and
        /// otherwise instanceName.
        /// </summary>
        public SqlInstance Create(string instanceName)
        {
            SqlInstance sqlInstance = new SqlInstance();
            var sqlProperties = GetAllProperties(instanceName);

            if (!sqlProperties.Any())
                return sqlInstance;

            AssignProperties(sqlInstance, sqlProperties);

            return sqlInstance;
        }

        /// <summary>
        /// Dictionary keys must equal the property names through nameof. Renaming a property stops
        /// it from being filled, because it would no longer match a registry value name.
        /// </summary>
        private void AssignProperties(SqlInstance sqlInstance, Dictionary<string, string> sqlProperties)
        {
            sqlInstance.InstanceName = GetDictionaryValueString(nameof(sqlInstance.InstanceName), sqlProperties);
            sqlInstance.AuditLevel = GetDictionaryValueInt(nameof(sqlInstance.AuditLevel), sqlProperties);
            sqlInstance.BackupDirectory = GetDictionaryValueString(nameof(sqlInstance.BackupDirectory), sqlProperties);
            sqlInstance.Collation = GetDictionaryValueString(nameof(sqlInstance.Collation), sqlProperties);
            sqlInstance.DefaultLogin = GetDictionaryValueString(nameof(sqlInstance.DefaultLogin), sqlProperties);
            sqlInstance.Edition = GetDictionaryValueString(nameof(sqlInstance.Edition), sqlProperties);
            sqlInstance.EditionType = GetDictionaryValueString(nameof(sqlInstance.EditionType), sqlProperties);
            sqlInstance.Enabled = GetDictionaryValueBool(nameof(sqlInstance.Enabled), sqlProperties);
            sqlInstance.FeatureList = GetDictionaryValueString(nameof(sqlInstance.FeatureList), sqlProperties);
            sqlInstance.KeepAlive = GetDictionaryValueBool(nameof(sqlInstance.KeepAlive), sqlProperties);
            sqlInstance.Language = GetDictionaryValueInt(nameof(sqlInstance.Language), sqlProperties);
            sqlInstance.ListenOnAllIPs = GetDictionaryValueInt(nameof(sqlInstance.ListenOnAllIPs), sqlProperties);
            sqlInstance.LoginMode = GetDictionaryValueInt(nameof(sqlInstance.LoginMode), sqlProperties);
            sqlInstance.PatchLevel = GetDictionaryValueString(nameof(sqlInstance.PatchLevel), sqlProperties);
            sqlInstance.ProductCode = GetDictionaryValueGuid(nameof(sqlInstance.ProductCode), sqlProperties);
            sqlInstance.SP = GetDictionaryValueInt(nameof(sqlInstance.SP), sqlProperties);
            sqlInstance.SQLBinRoot = GetDictionaryValueString(nameof(sqlInstance.SQLBinRoot), sqlProperties);
            sqlInstance.SQLDataRoot = GetDictionaryValueString(nameof(sqlInstance.SQLDataRoot), sqlProperties);
            sqlInstance.SQLPath = GetDictionaryValueString(nameof(sqlInstance.SQLPath), sqlProperties);
            sqlInstance.SqlProgramDir = GetDictionaryValueString(nameof(sqlInstance.SqlProgramDir), sqlProperties);
            sqlInstance.Version = GetDictionaryValueString(nameof(sqlInstance.Version), sqlProperties);
            sqlInstance.TcpPort = GetDictionaryValueString(nameof(sqlInstance.TcpPort), sqlProperties);
            sqlInstance.TcpDynamicPorts = GetDictionaryValueString(nameof(sqlInstance.TcpDynamicPorts), sqlProperties);
        }

        /// <summary>
        /// Subkeys are merged in the order Setup, Tcp, Tcp\IPAll, MSSQLServer, and a name already
        /// present is skipped, so earlier subkeys win. If Setup and MSSQLServer both held
        /// BackupDirectory, the Setup value would be used.
        /// </summary>
        private Dictionary<string, string> GetAllProperties(string instanceName)
        {
            Dictionary<string, string> sqlProperties = new Dictionary<string, string>();

            // MicrosoftSqlServerPath ends with a backslash and each suffix starts with one, giving
            // for example SOFTWARE\Microsoft\Microsoft SQL Server\<instanceName>\Setup.
            var setupTab = registryCheck.GetRegistrySubKeyAllValues(MicrosoftSqlServerPath + instanceName + SetupRegistryPath);
            var tcpTab = registryCheck.GetRegistrySubKeyAllValues(MicrosoftSqlServerPath + instanceName + SuperSocketNetLibTcp);
            var ipAllTab = registryCheck.GetRegistrySubKeyAllValues(MicrosoftSqlServerPath + instanceName + IPAll);
            var mssqlServer = registryCheck.GetRegistrySubKeyAllValues(MicrosoftSqlServerPath + instanceName + MsSqlServer);

            foreach (var item in setupTab)
            {
                if (!sqlProperties.ContainsKey(item.Key))
                {
                    sqlProperties.Add(item.Key, item.Value);
                }
            }
            foreach (var item in tcpTab)
            {
                if (!sqlProperties.ContainsKey(item.Key))
                {
                    sqlProperties.Add(item.Key, item.Value);
                }
            }
            foreach (var item in ipAllTab)
            {
                if (!sqlProperties.ContainsKey(item.Key))
                {
                    sqlProperties.Add(item.Key, item.Value);
                }
            }
            foreach (var item in mssqlServer)
            {
                if (!sqlProperties.ContainsKey(item.Key))
                {
                    sqlProperties.Add(item.Key, item.Value);
                }
            }

            //assign instance name if not exists
            if (!sqlProperties.ContainsKey(nameof(SqlInstance.InstanceName)))
            {
                // Added after the merge so that an InstanceName value from the registry takes
                // precedence.
                sqlProperties.Add(nameof(SqlInstance.InstanceName), instanceName);
            }

            return sqlProperties;
        }

        /// <summary>
        /// A missing key leaves value null, which is returned as an empty string.
        /// </summary>
        private string GetDictionaryValueString(string key, Dictionary<string, string> dict)
        {
            string value;
            dict.TryGetValue(key, out value);
            return value ?? "";
        }

        /// <summary>
        /// Missing or non-numeric text gives 0: "1433" gives 1433, while "" and "abc" give 0.
        /// </summary>
        private int GetDictionaryValueInt(string key, Dictionary<string, string> dict)
        {
            string value;
            dict.TryGetValue(key, out value);
            int result;
            int.TryParse(value, out result);
            return result;
        }

        /// <summary>
        /// Convert.ToInt32(null) is 0, so a missing key gives false. "0" gives false, "1" or any
        /// other nonzero number gives true, and text such as "True" throws and is caught as false.
        /// </summary>
        private bool GetDictionaryValueBool(string key, Dictionary<string, string> dict)
        {
            try
            {
                string value;
                dict.TryGetValue(key, out value);
                return Convert.ToBoolean(Convert.ToInt32(value));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Missing or unparsable text gives Guid.Empty; Guid.TryParse also accepts the form wrapped
        /// in braces.
        /// </summary>
        private Guid GetDictionaryValueGuid(string key, Dictionary<string, string> dict)
        {
            string value;
            dict.TryGetValue(key, out value);
            Guid result;
            Guid.TryParse(value, out result);
            return result;
        }
    }
}
