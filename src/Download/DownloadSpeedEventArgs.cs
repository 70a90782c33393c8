using System;

namespace InstalatorCore.Download
{
    public class DownloadSpeedEventArgs : EventArgs
    {
        /// <summary>
        /// Bytes per second since the download began.
        /// </summary>
        public double BytesPerSecond { get; set; }

        public DownloadSpeedEventArgs(double bytesPerSecond)
        {
            BytesPerSecond = bytesPerSecond;
        }
    }
}
