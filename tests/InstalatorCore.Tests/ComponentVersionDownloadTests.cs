/*
 * Runs ComponentVersionDownload against a local HTTP server. The file first lands at a path ending
 * in tmp and counts as a valid download only after it is moved to its final path and matches the
 * expected size.
 */
using InstalatorCore.Components;
using InstalatorCore.Download;
using InstalatorCore.Instal;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace InstalatorCore.Tests
{
    public class ComponentVersionDownloadTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own empty folder.
        /// </summary>
        private readonly ComponentVersionDownload download = new ComponentVersionDownload(new Downloader()) { DownloadFolder = TestFiles.NewFolder() };

        private static ComponentVersion Version(string url, long size)
            => new ComponentVersion { VersionName = "Kadry", Installation = new Installation { UrlPath = url, LocalPath = Path.Combine("Kadry", "kadry.exe"), UrlSize = size } };

        [Fact]
        public void Download_LandsTheFileAtTheTemporaryPath_AndValidateFindsItMoved()
        {
            // Every request gets the 9-byte body installer, which matches the size 9 used below.
            using (var server = new LocalServer(request => "installer"))
            {
                var version = Version(server.Url + "kadry.exe", 9);
                var progressed = false;
                var completed = new ManualResetEventSlim();
                download.DownloadProgress += (sender, e) => progressed = true;
                download.DownloadCompleted += (sender, e) => completed.Set();

                // Returns the temporary path at once; the transfer completes in the background and
                // raises DownloadCompleted.
                var temporaryPath = download.Download(version);

                Assert.True(completed.Wait(10000));
                Assert.True(TestFiles.Eventually(() => progressed));
                // The temporary path is the download folder plus LocalPath with tmp appended.
                Assert.Equal(Path.Combine(download.DownloadFolder, "Kadry", "kadry.exetmp"), temporaryPath);
                Assert.Equal("installer", File.ReadAllText(temporaryPath));
                // The file still sits at its temporary name, so the version does not count as
                // downloaded yet.
                Assert.Empty(download.ValidateDownloads(new List<ComponentVersion> { version }));
                var finalPath = Path.Combine(download.DownloadFolder, version.Installation.LocalPath);
                Assert.True(download.MoveRenameFile(temporaryPath, finalPath));
                Assert.Equal(finalPath, download.ValidateDownloads(new List<ComponentVersion> { version })[version]);
                // Same LocalPath but an expected size of 10 against the 9 bytes on disk, so the
                // version is not valid.
                Assert.Empty(download.ValidateDownloads(new List<ComponentVersion> { Version(server.Url, 10) }));
                Assert.True(download.DeleteFile(finalPath));
            }
        }

        [Fact]
        public void Download_UrlThatIsNoUrl_GivesEmpty()
        {
            // A relative name is not an absolute URI, so the result is an empty string and nothing
            // is thrown.
            Assert.Equal(string.Empty, download.Download(Version("kadry.exe", 9)));
        }
    }
}
