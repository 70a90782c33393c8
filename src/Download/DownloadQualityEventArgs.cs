/*
 * Event data telling whether a download's average speed counted as good.
 */
using System;

namespace InstalatorCore.Download
{
    public class DownloadQualityEventArgs : EventArgs
    {
        public bool IsGoodQuality { get; set; }

        public DownloadQualityEventArgs(bool isGoodQuality)
        {
            IsGoodQuality = isGoodQuality;
        }
    }
}
