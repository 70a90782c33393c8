/*
 * Prepares a local SQL Server instance for remote connections. Configure is the single entry point
 * and runs its steps in a fixed order: pick a port, enable TCP in the registry, set the port, open
 * firewall rules, install a certificate when the check says one is needed, then restart the
 * instance service and the SQL Browser service. Every step runs even if an earlier one failed, and
 * the result is true only when all of them report success. Registry writes go through
 * IRegistryCheck and firewall rules through IFirewallTool. Service work uses the name left after
 * RemoveSqlVersionFromInstanceName strips everything up to the first dot.
 */
using System;
using System.Data.SqlClient;
using ABS.RALSAVEL;
using InstalatorCore.Windows;
using Microsoft.Win32;
using NLog;

namespace InstalatorCore.Sql
{
    public class SqlConfiguration : ISqlConfiguration
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private IFirewallTool _firewallTool;
        private IRegistryCheck _registryCheck;

        public SqlConfiguration(IFirewallTool firewallTool, IRegistryCheck registryCheck)
        {
            _firewallTool = firewallTool;
            _registryCheck = registryCheck;
        }

        /// <summary>
        /// instanceName is the registry instance ID, such as "MSSQL15.SQLEXPRESS", which the
        /// registry paths below embed as-is. Only ApplicationException is caught here; other
        /// exceptions from the steps that do not catch their own propagate to the caller.
        /// </summary>
        public bool Configure(string instanceName)
        {
            try
            {
                _logger.Info("Konfiguracja serwera sql");
                // Resolved first because SetTcpPort and AddFirewallRule both need it. Throws
                // ApplicationException when no port is free, which skips every later step.
                int port = FindAvailablePort(instanceName);
                var remoteAccess = ConfigureRemoteAccess(instanceName);
                var tcpPort = SetTcpPort(instanceName, port);
                var firewallRules = AddFirewallRule(port);
                // When the check itself throws, it returns false, so the certificate step is
                // skipped and counts as success.
                var certificate = CheckIfCertificateIsRequired(instanceName) ? InstallCertificate(instanceName) : true;
                // The restart comes after the registry changes so the instance starts with the new
                // TCP settings.
                var restart = RestartService(instanceName);
                var restartBrowser = RestartBrowserService();
                // A false result here is not logged. Each failing step has already logged its own
                // message.
                if (tcpPort && firewallRules && remoteAccess && restart && restartBrowser && certificate)
                {
                    _logger.Info($"Pomyślnie skonfigurowano serwer {instanceName} port={port}");
                    return true;
                }
                else
                    return false;
            }
            catch (ApplicationException ex)
            {
                _logger.Error(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Always reports success. Whatever the firewall tool does is not checked here. The
        /// instance port gets a rule with false as the last argument, while the browser's 1434 gets
        /// true.
        /// </summary>
        private bool AddFirewallRule(int port)
        {
            _firewallTool.AddRuleByPort("SqlServer", (ushort)port, false);
            _firewallTool.AddRuleByPort("SqlServerBrowser", 1434, true);
            return true;
        }

        /// <summary>
        /// Clears TcpDynamicPorts and writes the fixed port to TcpPort under IPAll, then reads both
        /// back. Success needs an exact match: with port 1436, TcpPort must read "1436" and
        /// TcpDynamicPorts must read "".
        /// </summary>
        private bool SetTcpPort(string instanceName, int port)
        {
            var registryPath = $@"SOFTWARE\Microsoft\Microsoft SQL Server\{instanceName}\MSSQLServer\SuperSocketNetLib\Tcp\IPAll";
            var portRegistryKey = "TcpPort";
            var dynamicPortRegistryKey = "TcpDynamicPorts";
            string val = port.ToString();
            _registryCheck.SetValue(RegistryHive.LocalMachine, registryPath, dynamicPortRegistryKey, string.Empty, RegistryValueKind.String);
            _registryCheck.SetValue(RegistryHive.LocalMachine, registryPath, portRegistryKey, val, RegistryValueKind.String);

            var tcp = _registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, registryPath, portRegistryKey);
            var dynamic = _registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, registryPath, dynamicPortRegistryKey);
            if (tcp == val && (dynamic == string.Empty))
            {
                _logger.Info($"Ustawiono port połączenia zdalnego sql serwer {port}");
                return true;
            }
            else
            {
                _logger.Info($"Nie udało się ustawić portu połączenia zdalnego sql serwer {port}");
                return false;
            }
        }

        /// <summary>
        /// Writes DWORD 1 to Enabled on the Tcp key and confirms it by reading back the string "1".
        /// An empty name returns false without touching the registry.
        /// </summary>
        private bool ConfigureRemoteAccess(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName)) return false;
            string registryPath = $@"SOFTWARE\Microsoft\Microsoft SQL Server\{instanceName}\MSSQLServer\SuperSocketNetLib\Tcp";
            _registryCheck.SetValue(RegistryHive.LocalMachine, registryPath, "Enabled", 1, RegistryValueKind.DWord);

            if (_registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, registryPath, "Enabled") == "1")
            {
                _logger.Info("Skonigurowano połącznie zdalne dla serwera SQL " + instanceName);
                return true;
            }
            else
            {
                _logger.Info("Nie udało się uaktywnić połącznia zdalnego dla serwera SQL " + instanceName);
                return false;
            }
        }

        /// <summary>
        /// An ID with no dot strips to empty here and returns false. Each WaitForStatus allows 10
        /// seconds and throws on timeout, as does Stop on a service that is not running. Both cases
        /// are caught below and give false.
        /// </summary>
        private bool RestartService(string instanceName)
        {
            try
            {
                instanceName = RemoveSqlVersionFromInstanceName(instanceName);
                if (string.IsNullOrEmpty(instanceName)) return false;
                var svc = Windows.WindowsService.GetSqlService(instanceName);
                if (svc == null) return false;
                svc.Stop();
                svc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                svc.Start();
                svc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                _logger.Info("Zrestartowano usługę SQL Server " + instanceName);
                return svc.Status ==  System.ServiceProcess.ServiceControllerStatus.Running;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Nie udało się zrestartować usługi " + instanceName + " - " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A stopped browser is switched to automatic start and then started. The browser counts as
        /// ready only if it ends up Running. A missing service, a failed mode change, or a state
        /// other than Stopped or Running (such as a pending state) gives false.
        /// </summary>
        private bool RestartBrowserService()
        {
            try
            {
                var svc = Windows.WindowsService.GetServiceByName("SQLBrowser");
                if (svc != null)
                {
                    if (svc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
                        if (Windows.WindowsService.ChangeStartupMode(svc, Windows.WindowsService.ServiceStartMode.Automatic))
                        {
                            svc.Start();
                            svc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                        }
                    if (svc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                        return true;
                }

                return false;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Nie udało się zrestartować usługi SqlBrowser - " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true, meaning "install needed", for every status except CertificateValid,
        /// including the initial Unknown value. An exception gives false, so no install is
        /// attempted.
        /// </summary>
        private bool CheckIfCertificateIsRequired(string instanceName)
        {
            try
            {
                var nameWithoutVersion = RemoveSqlVersionFromInstanceName(instanceName);
                _logger.Info("Sprawdzanie czy certyfikat jest wymagany dla instancji: " + nameWithoutVersion);
                var secureSql = new SecureSQL();
                SecureSQL.TStatusCheckCertificateOnServer status = SecureSQL.TStatusCheckCertificateOnServer.UnknownCheckOnServer;
                secureSql.CheckCertificateOnServer(nameWithoutVersion, ref status);
                _logger.Info($"Status certyfikatu dla instancji: {nameWithoutVersion} = {status}");
                return status != SecureSQL.TStatusCheckCertificateOnServer.CertificateValid;
            }
            catch (Exception e)
            {

                _logger.Error(e, "Nie udało się sprawdzić czy certyfikat jest wymagany dla instancji: " + instanceName);
            }

            return false;
        }

        /// <summary>
        /// validYears defaults to 2. Only the ServiceStarted status counts as success.
        /// </summary>
        private bool InstallCertificate(string instanceName, ushort validYears = 2)
        {
            try
            {
                var nameWithoutVersion = RemoveSqlVersionFromInstanceName(instanceName);
                _logger.Info("Instalacja certyfikatu dla instancji: " + nameWithoutVersion);
                var secureSql = new SecureSQL();
                SecureSQL.TStatusInstallCertificateOnServer status = SecureSQL.TStatusInstallCertificateOnServer.UnknownInstallOnServer;
                secureSql.InstallCertificateOnServer(nameWithoutVersion, validYears, ref status);
                _logger.Info($"Status instalacji certyfikatu dla instancji: {nameWithoutVersion} = {status}");
                return status == SecureSQL.TStatusInstallCertificateOnServer.ServiceStarted;
            }
            catch (Exception e)
            {

                _logger.Error(e, "Nie udało się zainstalować certyfikatu dla instancji: " + instanceName);
            }

            return false;
        }

        /// <summary>
        /// An ID containing "MSSQLSERVER" in any case gets 1433. Any other instance gets the first
        /// free port from 1435 to 1499; for example, if 1435 is taken and 1436 is free, it gets
        /// 1436. Starting at 1435 keeps clear of the 1434 that AddFirewallRule opens for the
        /// browser.
        /// </summary>
        private int FindAvailablePort(string instanceName)
        {
            if (instanceName.IndexOf("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) > -1)
                return 1433;

            for (int i = 1435; i < 1500; i++)
                if (OSHelper.CheckPortIsAvailable(i))
                    return i;

            throw new ApplicationException("Nie udało się znaleźć wolnego portu dla SQL Server");
        }

        /// <summary>
        /// Returns the text after the first dot, so "MSSQL15.SQLEXPRESS" becomes "SQLEXPRESS". No
        /// dot, or a dot as the last character, gives an empty string.
        /// </summary>
        private string RemoveSqlVersionFromInstanceName(string fullInstanceName)
        {
            if (string.IsNullOrEmpty(fullInstanceName)) return string.Empty;
            int index = fullInstanceName.IndexOf(".");
            if (index > -1)
                if (fullInstanceName.Length > index + 1)
                    return fullInstanceName.Substring(index + 1);
            return string.Empty;}
    }

}
