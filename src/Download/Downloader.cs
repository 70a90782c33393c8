/*
 * Wraps one WebClient for file and string downloads and guards each download with a one-shot
 * timer. The timer is armed when a download starts, pushed back by every progress report and
 * disarmed on completion or cancel; if it fires, DownloadTimeout is raised and the transfer is
 * cancelled. The downloading flag and the timer changes share one lock, so a late progress report
 * cannot rearm the timer once the download is over. Each progress report also yields the average
 * speed since start and a good or poor quality verdict.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading;

namespace InstalatorCore.Download
{
    /// <summary>
    /// Downloads through WebClient. A download that makes no progress for NoProgressTimeout raises
    /// DownloadTimeout and is cancelled.
    /// </summary>
    public class Downloader : IDownloader
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 100 KiB/s, which is 102400 bytes per second; an average at or above it counts as good
        /// quality.
        /// </summary>
        private const double GoodQualityBytesPerSecond = 100 * 1024;
        private static readonly TimeSpan NoProgressTimeout = TimeSpan.FromSeconds(30);

        private readonly WebClient webClient = new WebClient();
        /// <summary>
        /// One-shot: it is always set with an infinite period and is rearmed only by progress
        /// reports.
        /// </summary>
        private readonly Timer timeoutTimer;
        private readonly Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Guards downloading together with the timer changes, so stopping and rearming cannot
        /// interleave.
        /// </summary>
        private readonly object timeoutLock = new object();
        private bool downloading;

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgress;
        public event EventHandler<AsyncCompletedEventArgs> DownloadCompleted;
        public event EventHandler<DownloadStringCompletedEventArgs> DownloadStringCompleted;
        public event EventHandler<DownloadTimeoutEventArgs> DownloadTimeout;
        public event EventHandler<DownloadSpeedEventArgs> DownloadSpeed;
        public event EventHandler<DownloadQualityEventArgs> DownloadQuality;

        public Downloader()
        {
            // Created disarmed; nothing fires until StartTimeout sets a due time.
            timeoutTimer = new Timer(_ => OnTimeout());
            webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            // StopTimeout runs before the event is forwarded, so no timeout can fire after
            // subscribers have seen completion.
            webClient.DownloadFileCompleted += (sender, e) =>
            {
                StopTimeout();
                DownloadCompleted?.Invoke(this, e);
            };
            webClient.DownloadStringCompleted += (sender, e) =>
            {
                StopTimeout();
                DownloadStringCompleted?.Invoke(this, e);
            };
        }

        public void DownloadAsync(string url, string savePath)
        {
            // The timer is armed before the transfer starts, so a server that never responds still
            // times out.
            StartTimeout();
            // Every async call shares this one WebClient, and WebClient refuses a second async
            // operation while one is still running.
            webClient.DownloadFileAsync(new Uri(url), savePath);
        }

        public void DownloadStringAsync(string url)
        {
            StartTimeout();
            webClient.DownloadStringAsync(new Uri(url));
        }

        public void DownloadStringAsync(string url, Encoding encoding)
        {
            // The encoding stays on the shared client and also applies to later string downloads.
            webClient.Encoding = encoding;
            DownloadStringAsync(url);
        }

        /// <summary>
        /// string.Empty when the download fails.
        /// </summary>
        public string DownloadString(string url)
        {
            try
            {
                // Uses a separate client and blocks the caller; no progress, timeout or completion
                // events are raised.
                using (var client = new WebClient())
                    return client.DownloadString(url);
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Nie udało się pobrać {url} {e.Message}");
                return string.Empty;
            }
        }

        public void Cancel()
        {
            // Disarming first keeps OnTimeout from firing during the cancel; the completed handler
            // then reports the download as cancelled.
            StopTimeout();
            webClient.CancelAsync();
        }

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Rearms only while a download is in progress, so a report that arrives after
            // StopTimeout leaves the timer off.
            lock (timeoutLock)
                if (downloading)
                    timeoutTimer.Change(NoProgressTimeout, Timeout.InfiniteTimeSpan);
            // An average since StartTimeout, not the current rate: for example 1,024,000 bytes
            // after 5 s gives 204,800 B/s, which is good. With zero elapsed time the result is
            // infinity, or NaN when no bytes have arrived, and NaN compares as poor.
            var bytesPerSecond = e.BytesReceived / stopwatch.Elapsed.TotalSeconds;
            DownloadProgress?.Invoke(this, e);
            DownloadSpeed?.Invoke(this, new DownloadSpeedEventArgs(bytesPerSecond));
            DownloadQuality?.Invoke(this, new DownloadQualityEventArgs(bytesPerSecond >= GoodQualityBytesPerSecond));
        }

        private void StartTimeout()
        {
            // Restarted first, so the speed of each download is measured from its own start.
            stopwatch.Restart();
            lock (timeoutLock)
            {
                downloading = true;
                timeoutTimer.Change(NoProgressTimeout, Timeout.InfiniteTimeSpan);
            }
        }

        private void StopTimeout()
        {
            lock (timeoutLock)
            {
                downloading = false;
                // Infinite due time and period disarm the timer completely.
                timeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The cancel that follows makes WebClient raise its
        /// completed event, whose handler then stops the timer.
        /// </summary>
        private void OnTimeout()
        {
            _logger.Error($"Brak postępu pobierania przez {NoProgressTimeout}");
            DownloadTimeout?.Invoke(this, new DownloadTimeoutEventArgs(NoProgressTimeout));
            webClient.CancelAsync();
        }
    }
}
