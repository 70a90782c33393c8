/*
 * Finds the SQL Server instances listed in the registry and grades each as a candidate for the
 * installer. For each instance it runs registry-based checks, then service checks, then a live
 * connection test, and stops at the first check that fails. CheckSqlInstances returns one
 * SqlInstanceStatus per instance it could build, holding either Candidate_Ok or the first failing
 * status. An instance whose checks throw is logged and left out of the list. The three Validate
 * methods are also public and can be called on their own.
 */
using InstalatorCore.Windows;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;

namespace InstalatorCore.Sql
{
    public class SqlInstalledCheck : ISqlInstalledCheck
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly IRegistryCheck registryCheck;
        private readonly SqlInstanceFactory sqlInstanceFactory;
        private readonly IFirewallTool firewallTool;

        public SqlInstalledCheck(IRegistryCheck registryCheck, SqlInstanceFactory sqlInstanceFactory, IFirewallTool firewallTool)
        {
            this.registryCheck = registryCheck;
            this.sqlInstanceFactory = sqlInstanceFactory;
            this.firewallTool = firewallTool;
        }

        public List<SqlInstanceStatus> CheckSqlInstances(string sqlInstanceMinAllowedVersion, List<string> sqlInstanceAllowedEditions)
        {
            // Each entry's value is the instance ID that is passed to the factory and to the
            // service and connection checks.
            Dictionary<string, string> instances = registryCheck.GetRegistrySubKeyAllValues(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");

            var result = new List<SqlInstanceStatus>();
            foreach (var inst in instances)
            {
                try
                {
                    var instance = sqlInstanceFactory.Create(inst.Value);
                    // Entries for which the factory returns null, or whose value is empty, are
                    // skipped without any status.
                    if ((instance != null) && (!string.IsNullOrEmpty(inst.Value)))
                    {
                        // Registry checks run first. The service check and the connection test run
                        // only when everything before them passed.
                        CandidateStatus registryValidationStatus = RegistryValuesValidate(instance, sqlInstanceMinAllowedVersion, sqlInstanceAllowedEditions);
                        if (registryValidationStatus != CandidateStatus.Candidate_Ok)
                        {
                            result.Add(new SqlInstanceStatus(instance, registryValidationStatus));
                            continue;
                        }

                        CandidateStatus serviceStatus = ServiceStatusValidate(inst.Value);
                        if (serviceStatus != CandidateStatus.Candidate_Ok)
                        {
                            result.Add(new SqlInstanceStatus(instance, serviceStatus));
                            continue;
                        }

                        CandidateStatus connectionStatus = ConnectValidate(inst.Value);
                        if (connectionStatus != CandidateStatus.Candidate_Ok)
                        {
                            result.Add(new SqlInstanceStatus(instance, connectionStatus));
                            continue;
                        }

                        result.Add(new SqlInstanceStatus(instance, CandidateStatus.Candidate_Ok));
                    }
                }
                catch (Exception e)
                {
                    // The instance is omitted from the result, so callers see fewer statuses than
                    // registry entries.
                    _logger.Error(e, e.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Checks, in order, the version, edition, collation, login mode and remote reachability,
        /// and returns the first status that fails. A null instance gives Candidate_Undetermined.
        /// </summary>
        public CandidateStatus RegistryValuesValidate(SqlInstance sqlInstance, string sqlInstanceMinAllowedVersion, List<string> sqlInstanceAllowedEditions)
        {
            if (sqlInstance == null)
                return CandidateStatus.Candidate_Undetermined;
            // Version numbers compare by number, so "9.0" sorts below "15.0"; other values compare
            // as strings, character by character.
            if (Version.TryParse(sqlInstance.PatchLevel, out var patchLevel) && Version.TryParse(sqlInstanceMinAllowedVersion, out var minAllowedVersion)
                ? patchLevel < minAllowedVersion
                : String.Compare(sqlInstance.PatchLevel, sqlInstanceMinAllowedVersion, System.Globalization.CultureInfo.InvariantCulture, CompareOptions.OrdinalIgnoreCase) < 0)
                return CandidateStatus.SQL_Server_Version_Is_Too_Low;
            // The match is a case-sensitive substring test: allowed "Express" accepts edition
            // "Express Edition". An empty allowed list rejects every edition.
            if (!sqlInstanceAllowedEditions.Any(p => sqlInstance.Edition.IndexOf(p) > -1))
                return CandidateStatus.SQL_Server_Edition_Is_Invalid;
            // The collation is compared ignoring case here. ConnectValidate later requires an
            // exact match.
            if (!string.Equals(sqlInstance.Collation, "Polish_CI_AS", StringComparison.OrdinalIgnoreCase))
                return CandidateStatus.Invalid_Master_DB_Collation;
            // Mixed mode is what ConnectValidate needs for its SQL-login attempts.
            if (sqlInstance.LoginMode != (int)SqlInstanceStatus.LoginModeEnum.Mixed)
                return CandidateStatus.SQL_Server_Login_Mode_Is_Invalid;
            // TcpPort must parse into a ushort and the firewall tool must report that port open.
            // "1435" passes, while "" or "70000" gives RemotelyNotAccessible, as does a disabled
            // TCP setting.
            bool parsed = ushort.TryParse(sqlInstance.TcpPort, out ushort port);
            if (!sqlInstance.Enabled || string.IsNullOrEmpty(sqlInstance.TcpPort) || !parsed || !firewallTool.IsPortOpen(port))
                return CandidateStatus.RemotelyNotAccessible;
            return CandidateStatus.Candidate_Ok;
        }

        /// <summary>
        /// Requires the service to exist, to be Running, and to start automatically, checked in
        /// that order. Unlike the helper in SqlConfiguration, a name without a dot is kept whole
        /// here.
        /// </summary>
        public CandidateStatus ServiceStatusValidate(string instanceName)
        {
            instanceName = RemoveSqlVersionFromInstanceName(instanceName);
            if (string.IsNullOrEmpty(instanceName))
                return CandidateStatus.Candidate_Undetermined;

            ServiceController sqlService = WindowsService.GetSqlService(instanceName);
            if (sqlService != null)
            {
                if (sqlService.Status != ServiceControllerStatus.Running)
                    return CandidateStatus.SQL_Server_Service_Is_Not_Running;

                if (WindowsService.GetSqlServiceStartMode(sqlService, registryCheck) != WindowsService.ServiceStartMode.Automatic)
                    return CandidateStatus.SQL_Server_Service_Not_Starts_Automatically;
                return CandidateStatus.Candidate_Ok;
            }
            return CandidateStatus.SQL_Server_Service_Not_Found;
        }

        /// <summary>
        /// Tries three logins in order: Windows integrated security, then the two SQL logins. The
        /// first login that connects and returns a string decides the result: exactly
        /// "Polish_CI_AS" gives Candidate_Ok, and any other value gives
        /// Invalid_Master_DB_Collation. A NULL result arrives as DBNull, and the string cast
        /// throws, which moves on to the next login.
        /// </summary>
        public CandidateStatus ConnectValidate(string instanceName)
        {
            instanceName = RemoveSqlVersionFromInstanceName(instanceName);
            if (string.IsNullOrEmpty(instanceName))
                return CandidateStatus.Candidate_Undetermined;

            var connections = new List<CandidateStatusConnectionStringPair>();
            // Only the integrated login sets Encrypt and TrustServerCertificate. The SQL logins
            // use the builder's defaults for both.
            connections.Add(new CandidateStatusConnectionStringPair(instanceName));
            connections.Add(new CandidateStatusConnectionStringPair("waprobasic", "<app-sql-password>", instanceName));
            connections.Add(new CandidateStatusConnectionStringPair("sa", "<sa-password>", instanceName));

            foreach (var i in connections)
                using (SqlConnection connection = new SqlConnection(i.ConnectionString))
                    using (SqlCommand command = new SqlCommand("select convert(sysname,DatabasePropertyEx('master','Collation'))", connection))
                        try
                        {
                            connection.Open();
                            string val = (string)command.ExecuteScalar();
                            if (string.IsNullOrEmpty(val) || (val !="Polish_CI_AS"))
                            {
                                i.CandidateStatus = CandidateStatus.Invalid_Master_DB_Collation;
                                return i.CandidateStatus;
                            }

                            if (!string.IsNullOrEmpty(val) && val == "Polish_CI_AS")
                            {
                                i.CandidateStatus = CandidateStatus.Candidate_Ok;
                                return i.CandidateStatus;
                            }
                            else
                            {
                                i.CandidateStatus = CandidateStatus.Failed_Logging_As_RALSAVEL;
                            }
                        }
                        catch (Exception)
                        {
                            // A failed open or query only moves on to the next login. If all three
                            // fail, the result is Failed_Logging_As_RALSAVEL.
                            i.CandidateStatus = CandidateStatus.Failed_Logging_As_RALSAVEL;
                        }
            return CandidateStatus.Failed_Logging_As_RALSAVEL;
        }

        /// <summary>
        /// Pairs a connection string with the status its attempt produced. Both constructors target
        /// master on the local machine.
        /// </summary>
        private class CandidateStatusConnectionStringPair
        {
            public CandidateStatus CandidateStatus { get; set; }
            public string ConnectionString { get; set; }

            public CandidateStatusConnectionStringPair(string user, string password, string instanceName)
            {
                CandidateStatus = CandidateStatus.Candidate_Undetermined;
                // The exact, case-sensitive name "MSSQLSERVER" maps to "(local)", the default
                // instance. Any other name becomes "(local)\name".
                ConnectionString = new SqlConnectionStringBuilder
                {
                    InitialCatalog = "master",
                    DataSource = instanceName == "MSSQLSERVER" ? "(local)" : $@"(local)\{instanceName}",
                    IntegratedSecurity = false,
                    UserID = user,
                    Password = password
                }.ConnectionString;
            }

            public CandidateStatusConnectionStringPair(string instanceName)
            {
                CandidateStatus = CandidateStatus.Candidate_Undetermined;
                ConnectionString = new SqlConnectionStringBuilder
                {
                    InitialCatalog = "master",
                    DataSource = instanceName == "MSSQLSERVER" ? "(local)" : $@"(local)\{instanceName}",
                    IntegratedSecurity = true,
                    TrustServerCertificate = true,
                    Encrypt = true
                }.ConnectionString;
            }
        }
        /// <summary>
        /// Keeps the text after the first dot, so "MSSQL15.SQLEXPRESS" becomes "SQLEXPRESS". A name
        /// without a dot, or with a dot as the last character, is returned unchanged.
        /// </summary>
        private string RemoveSqlVersionFromInstanceName(string fullInstanceName)
        {
            if (string.IsNullOrEmpty(fullInstanceName)) return string.Empty;
            int index = fullInstanceName.IndexOf(".");
            if (index > -1)
                if (fullInstanceName.Length > index + 1)
                    return fullInstanceName.Substring(index + 1);
            return fullInstanceName;
        }
    }
}
