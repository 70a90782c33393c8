/*
 * Event data carrying the no-progress span after which a download was cancelled.
 */
using System;

namespace InstalatorCore.Download
{
    public class DownloadTimeoutEventArgs : EventArgs
    {
        public TimeSpan Timeout { get; set; }

        public DownloadTimeoutEventArgs(TimeSpan timeout)
        {
            Timeout = timeout;
        }
    }
}
