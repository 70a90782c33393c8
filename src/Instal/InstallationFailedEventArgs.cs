/*
 * Event data for a failed installation, carrying a message and the list of log file paths; the
 * list reference is stored as passed.
 */
using System;
using System.Collections.Generic;

namespace InstalatorCore.Instal
{
    public class InstallationFailedEventArgs : EventArgs
    {
        public string Message { get; set; }
        public List<string> LogFiles { get; set; }

        public InstallationFailedEventArgs(string message, List<string> logFiles)
        {
            Message = message;
            LogFiles = logFiles;
        }
    }
}
