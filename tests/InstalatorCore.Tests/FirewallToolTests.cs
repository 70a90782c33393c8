/*
 * Tests FirewallTool's adding, finding and removing of rules and its port checks. Rule changes
 * show up only after a delay, so presence and absence are polled with Eventually.
 */
using InstalatorCore.Windows;
using System;
using System.IO;
using Xunit;

namespace InstalatorCore.Tests
{
    /// <summary>
    /// Runs through the netsh stand-in in stubs/, each test with rules of its own.
    /// </summary>
    public class FirewallToolTests
    {
        private readonly FirewallTool firewallTool = new FirewallTool();

        public FirewallToolTests()
        {
            // Every test instance points NETSH_RULES at its own new file, so no rules carry over
            // between tests.
            Environment.SetEnvironmentVariable("NETSH_RULES", Path.Combine(TestFiles.NewFolder(), "rules.txt"));
        }

        [Fact]
        public void AddFindAndRemoveARule()
        {
            firewallTool.AddRuleByPort("Ralsavel Sql", 1435);
            firewallTool.AddRuleByName("Ralsavel Kadry", @"C:\Program Files\Ralsavel\Kadry.exe");

            Assert.True(TestFiles.Eventually(() => firewallTool.RuleExists("Ralsavel Sql")));
            Assert.True(TestFiles.Eventually(() => firewallTool.RuleExists("Ralsavel Kadry")));
            // Once the rule has been seen, its port reads as open right away.
            Assert.True(firewallTool.IsPortOpen(1435));
            firewallTool.RemoveRule("Ralsavel Sql");
            Assert.True(TestFiles.Eventually(() => !firewallTool.RuleExists("Ralsavel Sql")));
            // Removing the rule closes the port again.
            Assert.False(firewallTool.IsPortOpen(1435));
        }

        [Fact]
        public void IsPortOpen_MatchesTheWholePortNumber()
        {
            firewallTool.AddRuleByPort("Ralsavel Sql", 14350);
            Assert.True(TestFiles.Eventually(() => firewallTool.IsPortOpen(14350)));

            // A rule for 14350 does not open 1435; the whole port number has to match, not just
            // its start.
            Assert.False(firewallTool.IsPortOpen(1435));
        }
    }
}
