/*
 * Manages Windows Firewall rules by running netsh advfirewall in a hidden child process with its
 * standard output redirected. The methods that add rules (by program path or by local port) and
 * the one that removes rules only start netsh and return; nothing in them waits for it or reads
 * its result. The two checks read netsh's full output and search it with a regular expression.
 * Every rule name and path passes through StripQuotes before it is placed inside double quotes in
 * the argument string.
 */
namespace InstalatorCore.Windows
{
    using System;
    using System.Diagnostics;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Firewall Tool for adding a rule
    /// </summary>
    public class FirewallTool : IFirewallTool
    {
        /// <summary>
        /// Adds a allow rule to firewall for a program
        /// </summary>
        /// <param name="name">Rule name</param>
        /// <param name="path">Program path</param>
        public void AddRuleByName(string name, string path)
        {
            using (Process f = new Process())
            {
                f.StartInfo.CreateNoWindow = true;
                f.StartInfo.RedirectStandardOutput = true;
                f.StartInfo.UseShellExecute = false;
                f.StartInfo.FileName = "netsh";
                // Creates an inbound allow rule for the program, limited to the domain and private
                // profiles, so public networks are left out.
                f.StartInfo.Arguments = "advfirewall firewall add rule name = \"" + StripQuotes(name) + "\" dir =in action = allow program = \"" + StripQuotes(path) + "\" enable = yes profile=domain,private";
                // The using block disposes the Process object right after Start; the netsh process
                // itself keeps running.
                f.Start();
            }
        }

        public void AddRuleByPort(string name, ushort port, bool udp = false)
        {
            // TCP unless udp is true; for example, AddRuleByPort("x", 5000, true) builds protocol
            // = udp and localport = 5000.
            var protocol = udp == false ? "tcp" : "udp";
            using (Process f = new Process())
            {
                f.StartInfo.CreateNoWindow = true;
                f.StartInfo.RedirectStandardOutput = true;
                f.StartInfo.UseShellExecute = false;
                f.StartInfo.FileName = "netsh";
                f.StartInfo.Arguments = $"advfirewall firewall add rule name = \"{StripQuotes(name)}\" dir = in protocol = {protocol} action = allow localport = {port} profile=domain,private";
                f.Start();
            }
        }

        /// <summary>
        /// Check if rule exists
        /// </summary>
        /// <param name="name">rule name</param>
        /// <returns>true when rule exists</returns>
        public bool RuleExists(string name)
        {
            using (Process f = new Process())
            {
                f.StartInfo.CreateNoWindow = true;
                f.StartInfo.RedirectStandardOutput = true;
                f.StartInfo.UseShellExecute = false;
                f.StartInfo.FileName = "netsh";
                f.StartInfo.Arguments = "advfirewall firewall show rule \"" + StripQuotes(name) + "\"";
                f.Start();
                // ReadToEnd blocks until netsh closes its output, so the whole listing is in hand
                // before the regex runs.
                string output = f.StandardOutput.ReadToEnd();

                if (!string.IsNullOrEmpty(output))
                {
                    // True when any rule shown under that name has the English "Enabled: Yes"
                    // line; empty output skips to false.
                    Regex ok = new Regex(@"Enabled:\s+Yes", RegexOptions.Multiline);
                    return ok.IsMatch(output);
                }
            }
            return false;
        }

        public bool IsPortOpen(ushort port)
        {
            using (Process f = new Process())
            {
                f.StartInfo.CreateNoWindow = true;
                f.StartInfo.RedirectStandardOutput = true;
                f.StartInfo.UseShellExecute = false;
                f.StartInfo.FileName = "netsh";
                // Lists every rule, so the port is found whatever rule, direction, action or
                // enabled state it belongs to.
                f.StartInfo.Arguments = $"advfirewall firewall show rule name=all";
                f.Start();
                string output = f.StandardOutput.ReadToEnd();

                if (!string.IsNullOrEmpty(output))
                {
                    // Covers English and Polish netsh labels. The number must end where the port
                    // ends, so 80 matches neither 800 nor 8080.
                    Regex ok = new Regex($@"(LocalPort:\s+{port}\b)|(Port lokalny:\s+{port}\b)", RegexOptions.Multiline);
                    // Only the first port in a list is seen: with "LocalPort: 443,80" a search for
                    // 80 fails, while "80,443" matches.
                    return ok.IsMatch(output);
                }
            }
            return false;
        }

        /// <summary>
        /// Removes a rule
        /// </summary>
        /// <param name="name">Rule name</param>
        public void RemoveRule(string name)
        {
            using (Process f = new Process())
            {
                f.StartInfo.CreateNoWindow = true;
                f.StartInfo.RedirectStandardOutput = true;
                f.StartInfo.UseShellExecute = false;
                f.StartInfo.FileName = "netsh";
                f.StartInfo.Arguments = "advfirewall firewall delete rule name=\"" + StripQuotes(name) + "\"";
                f.Start();
            }
        }

        /// <summary>
        /// Removes every double quote so a value cannot end the quoted netsh argument early; null
        /// passes through as null and concatenates as empty text.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value?.Replace("\"", "");
        }
    }
}
