/*
 * Adds firewall rules by program path or by port (udp defaults to false), removes and checks rules
 * by name, and tests whether a port is open.
 */
namespace InstalatorCore.Windows
{
    public interface IFirewallTool
    {
        void AddRuleByName(string name, string path);
        void AddRuleByPort(string name, ushort port, bool udp = false);
        void RemoveRule(string name);
        bool RuleExists(string name);
        bool IsPortOpen(ushort port);
    }
}
