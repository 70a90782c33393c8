/*
 * Downloader contract for file downloads to a path, string downloads either asynchronous or
 * blocking, and cancellation. Progress, timeouts, speed, quality and results arrive through
 * events, with string completion reported separately from file completion.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Text;

namespace InstalatorCore.Download
{
    public interface IDownloader
    {
        void DownloadAsync(string url, string savePath);
        void DownloadStringAsync(string url);
        void DownloadStringAsync(string url, Encoding encoding);
        string DownloadString(string url);
        void Cancel();
        event EventHandler<DownloadProgressChangedEventArgs> DownloadProgress;
        event EventHandler<AsyncCompletedEventArgs> DownloadCompleted;
        event EventHandler<DownloadStringCompletedEventArgs> DownloadStringCompleted;
        event EventHandler<DownloadTimeoutEventArgs> DownloadTimeout;
        event EventHandler<DownloadSpeedEventArgs> DownloadSpeed;
        event EventHandler<DownloadQualityEventArgs> DownloadQuality;
    }
}
