/*
 * Tests for finding and configuring SQL Server instances, driven entirely by values written under
 * HKEY_LOCAL_MACHINE. AddInstance registers an instance by mapping its name to an id, then stores
 * the setup, login and TCP values under that id. SqlInstalledCheck is then expected to turn those
 * values into one CandidateStatus per instance. Firewall state goes through FirewallTool, which
 * these tests watch with TestFiles.Eventually. The last test runs SqlConfiguration against a fresh
 * instance and checks the registry values, firewall rules and certificate it should leave behind.
 */
using ABS.RALSAVEL;
using InstalatorCore.Sql;
using InstalatorCore.Windows;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace InstalatorCore.Tests
{
    public class SqlTests
    {
        private const string SqlServer = @"SOFTWARE\Microsoft\Microsoft SQL Server\";
        private readonly RegistryCheck registryCheck = new RegistryCheck();
        private readonly FirewallTool firewallTool = new FirewallTool();

        public SqlTests()
        {
            // xUnit builds a new instance of this class for every test, so each test gets its own
            // path in NETSH_RULES.
            Environment.SetEnvironmentVariable("NETSH_RULES", Path.Combine(TestFiles.NewFolder(), "rules.txt"));
        }

        private static void SetValue(string key, string name, object value)
        {
            using (var registryKey = Registry.LocalMachine.CreateSubKey(SqlServer + key))
                registryKey.SetValue(name, value);
        }

        /// <summary>
        /// The name goes under Instance Names\SQL and points to the id. Every other value is stored
        /// under that id. A LoginMode of 2 passes the login check below and 1 fails it, and the
        /// port written here is 1437.
        /// </summary>
        private static void AddInstance(string name, string id, string patchLevel, string collation)
        {
            SetValue(@"Instance Names\SQL", name, id);
            SetValue(id + @"\Setup", "PatchLevel", patchLevel);
            SetValue(id + @"\Setup", "Edition", "Express Edition (64-bit)");
            SetValue(id + @"\Setup", "Collation", collation);
            SetValue(id + @"\MSSQLServer", "LoginMode", 2);
            SetValue(id + @"\MSSQLServer\SuperSocketNetLib\Tcp", "Enabled", 1);
            SetValue(id + @"\MSSQLServer\SuperSocketNetLib\Tcp\IPAll", "TcpPort", "1437");
        }

        [Fact]
        public void CheckSqlInstances_JudgesTheRegisteredInstancesByTheirRegistryValues()
        {
            AddInstance("SQLRALSAVEL2", "MSSQL15.SQLRALSAVEL2", "15.0.2000.5", "Polish_CI_AS");
            AddInstance("OTHER", "MSSQL15.OTHER", "15.0.2000.5", "Latin1_General_CI_AS");
            AddInstance("OLD", "MSSQL11.OLD", "11.0.2100.60", "Polish_CI_AS");
            var check = new SqlInstalledCheck(registryCheck, new SqlInstanceFactory(registryCheck), firewallTool);

            // Statuses are keyed by InstanceName, which here is the id (such as MSSQL15.OTHER)
            // rather than the name the instance was registered with. ToDictionary would throw if
            // two instances shared an id.
            var statuses = check.CheckSqlInstances("13.0", new List<string> { "Express", "Standard" }).ToDictionary(p => p.SqlInstance.InstanceName);

            // The first instance passes on version and collation, but the test expects it to be
            // remotely unreachable, because nothing in this test opens its port 1437.
            Assert.Equal(CandidateStatus.RemotelyNotAccessible, statuses["MSSQL15.SQLRALSAVEL2"].Status);
            Assert.Equal(CandidateStatus.Invalid_Master_DB_Collation, statuses["MSSQL15.OTHER"].Status);
            // A patch level starting with 11 falls below the minimum of 13.0, so this instance is
            // rejected on version. Its collation would have been accepted.
            Assert.Equal(CandidateStatus.SQL_Server_Version_Is_Too_Low, statuses["MSSQL11.OLD"].Status);
            Assert.True(statuses["MSSQL15.SQLRALSAVEL2"].IsRalsavel());
            Assert.False(statuses["MSSQL15.OTHER"].IsRalsavel());
        }

        [Fact]
        public void RegistryValuesValidate_NeedsEditionMixedLoginAndAnOpenPort()
        {
            var check = new SqlInstalledCheck(registryCheck, new SqlInstanceFactory(registryCheck), firewallTool);
            // The collation is written in lower case here but still passes at the first assertion
            // below, which shows that collations are compared without regard to case.
            SqlInstance Instance(string edition, int loginMode) => new SqlInstance
            {
                PatchLevel = "15.0.2000.5", Edition = edition, Collation = "polish_ci_as", LoginMode = loginMode, Enabled = true, TcpPort = "1436"
            };
            var editions = new List<string> { "Express" };
            firewallTool.AddRuleByPort("SqlServer", 1436);
            // Adding the rule is not awaited, so the test polls until port 1436 shows as open
            // before validating.
            Assert.True(TestFiles.Eventually(() => firewallTool.IsPortOpen(1436)));

            Assert.Equal(CandidateStatus.Candidate_Ok, check.RegistryValuesValidate(Instance("Express Edition", 2), "13.0", editions));
            Assert.Equal(CandidateStatus.SQL_Server_Edition_Is_Invalid, check.RegistryValuesValidate(Instance("Developer Edition", 2), "13.0", editions));
            // Only the login mode changes from the first case, so the third result isolates the
            // login check.
            Assert.Equal(CandidateStatus.SQL_Server_Login_Mode_Is_Invalid, check.RegistryValuesValidate(Instance("Express Edition", 1), "13.0", editions));
        }

        [Fact]
        public void Configure_WritesPortAndTcp_AddsFirewallRules_InstallsTheCertificate()
        {
            // A unique instance name keeps this test apart from keys that earlier runs left in the
            // shared registry.
            var instance = "CONF" + Guid.NewGuid().ToString("N");
            var tcp = $@"{SqlServer}MSSQL15.{instance}\MSSQLServer\SuperSocketNetLib\Tcp";

            // The service restarts need the Windows service manager, which Mono lacks.
            Assert.False(new SqlConfiguration(firewallTool, registryCheck).Configure("MSSQL15." + instance));

            Assert.Equal("1", registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, tcp, "Enabled"));
            // ushort.Parse throws if Configure did not write a port, so a missing value fails the
            // test here.
            var port = ushort.Parse(registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, tcp + @"\IPAll", "TcpPort"));
            Assert.InRange(port, 1435, 1499);
            // An empty TcpDynamicPorts, together with the fixed port above, is what the test
            // expects Configure to leave.
            Assert.Equal("", registryCheck.GetRegistryKeyValue(RegistryHive.LocalMachine, tcp + @"\IPAll", "TcpDynamicPorts"));
            Assert.True(TestFiles.Eventually(() => firewallTool.IsPortOpen(port) && firewallTool.RuleExists("SqlServerBrowser")));
            var status = SecureSQL.TStatusCheckCertificateOnServer.UnknownCheckOnServer;
            new SecureSQL().CheckCertificateOnServer(instance, ref status);
            Assert.Equal(SecureSQL.TStatusCheckCertificateOnServer.CertificateValid, status);
        }
    }
}
