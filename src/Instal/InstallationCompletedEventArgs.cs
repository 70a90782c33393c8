/*
 * Event data carrying a single integer status, such as a process exit code or 0/1.
 */
using System;

namespace InstalatorCore.Instal
{
    public class InstallationCompletedEventArgs : EventArgs
    {
        public int Status { get; set; }

        public InstallationCompletedEventArgs(int status)
        {
            Status = status;
        }
    }
}
