/*
 * Downloads component installers into a folder under the user's Downloads path and manages the
 * files there. Download maps an installation's relative LocalPath into DownloadFolder, starts the
 * transfer through the injected IDownloader and returns the temporary file path at once, before
 * the transfer finishes. Progress and completion reach callers only through this class's own
 * events, which relay the downloader's events subscribed in the constructor. The file helpers and
 * ValidateDownloads work on the same DownloadFolder, and each helper catches its exceptions, logs
 * them and returns false.
 */
using InstalatorCore.Download;
using InstalatorCore.Instal;
using InstalatorCore.Windows;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace InstalatorCore.Components
{
    public class ComponentVersionDownload : IComponentVersionDownload
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        protected readonly IDownloader _downloader;
        public string DownloadFolder { get; set; }
        public string TemporaryFileExtension { get; set; }

        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgress;
        public event EventHandler<AsyncCompletedEventArgs> DownloadCompleted;

        /// <summary>
        /// DownloadFolder becomes the downloads path combined with downloadFolder, or an empty
        /// string if combining throws. The downloader's events are wired here for the object's
        /// lifetime.
        /// </summary>
        public ComponentVersionDownload(IDownloader downloader,
                                     string downloadFolder = "PobraneRalsavel",
                                     string temporaryFileExtension = "tmp")
        {
            _downloader = downloader;
            _downloader.DownloadProgress += _downloader_DownloadProgress;
            _downloader.DownloadCompleted += _downloader_DownloadCompleted;
            TemporaryFileExtension = temporaryFileExtension;
            DownloadFolder = TryCombineDownloadFolderPath(OSHelper.GetDownloadsPath(), downloadFolder);
        }

        /// <summary>
        /// Returns the temporary path, or an empty string when a path or the URL is invalid. The
        /// path is also returned when the folder cannot be created, though no download is started
        /// in that case.
        /// </summary>
        public virtual string Download(ComponentVersion componentVersion)
        {
            Installation installation = componentVersion.Installation;
            string urlPath = installation.UrlPath;
            string localPath = installation.LocalPath;

            try
            {
                var fileName = Path.GetFileName(localPath);
                var directoryPath = Path.GetDirectoryName(localPath);
                var combinedDirectoryPath = Path.Combine(DownloadFolder, directoryPath);
                // The extension is appended without a dot: LocalPath "App\setup.exe" gives
                // DownloadFolder\App\setup.exetmp with the default "tmp".
                var fileTmpPath = Path.Combine(combinedDirectoryPath, fileName + TemporaryFileExtension);
                //checks url form
                var checkUrl = new Uri(urlPath);
                if (CreateFolder(combinedDirectoryPath))
                {
                    _downloader.DownloadAsync(urlPath, fileTmpPath);
                }
                return fileTmpPath;
            }
            catch (ArgumentException e)
            {
                _logger.Error(e, $"Nie można pobrać {componentVersion.VersionName} przyczyną jest {e.ParamName}");
                return string.Empty;
            }
            catch (UriFormatException e)
            {
                _logger.Error(e, $"Nie można pobrać {componentVersion.VersionName} przyczyną jest {e.Message}");
                return string.Empty;
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Nie można pobrać {componentVersion.VersionName} przyczyną może być url: {urlPath} lub ścieżka zapisu: {localPath}");
                return string.Empty;
            }
        }

        public void Cancel()
        {
            _downloader.Cancel();
        }


        /// <summary>
        /// Creates the destination folder if needed and replaces an existing destination file. A
        /// missing source is turned into an exception so it is logged like the other failures, and
        /// the result is false.
        /// </summary>
        public bool MoveRenameFile(string currentPath, string destinationPath)
        {
            try
            {
                if (File.Exists(currentPath))
                {
                    var directoryPath = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }
                    if (File.Exists(destinationPath))
                    {
                        File.Delete(destinationPath);
                    }
                    File.Move(currentPath, destinationPath);
                    _logger.Info($"Przeniesiono plik z {currentPath} do {destinationPath} ");
                    return true;
                }
                else
                    throw new ArgumentException("currentPath");
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Nie udało się przenieść pliku z {currentPath} do {destinationPath} {e.Message}");
            }
            return false;
        }

        public bool CreateFolder(string path)
        {
            try
            {
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                // Success is judged by the folder existing afterwards, so a folder that already
                // existed also gives true.
                return System.IO.Directory.Exists(path);
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Nie udało się utrzworzyć folderu {path} {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// A missing file is logged as an error and gives false.
        /// </summary>
        public bool SetFileCreationDateTime(string path, DateTime creationDateTime)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetCreationTime(path, creationDateTime);
                    _logger.Info($"Ustawiono datę utworzenia pliku {path} na {creationDateTime} ");
                    return true;
                }
                else
                    throw new ArgumentException("path");
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Nie udało się ustawić datę utworzenia pliku{path} {e.Message}");
            }
            return false;
        }

        public bool DeleteFile(string path)
        {
            try
            {
                // A missing file gives false without a log entry, unlike the other helpers.
                if (File.Exists(path))
                {
                    File.Delete(path);
                    _logger.Info($"Usunięto plik {path}");
                    return true;
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                _logger.Error(e, $"Nie udało się usunąć pliku{path} {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Keeps only versions whose finished file, at DownloadFolder combined with LocalPath,
        /// passes CheckFileCondition, and maps each one to that full path. The temporary extension
        /// is not used here, so files that still have their download names do not count.
        /// </summary>
        public Dictionary<ComponentVersion, string> ValidateDownloads(List<ComponentVersion> componentVersions)
        {
            Dictionary<ComponentVersion, string> result = new Dictionary<ComponentVersion, string>();
            foreach (var componentVersion in componentVersions)
            {
                Installation installation = componentVersion.Installation;
                var installationCompletePath = TryCombineDownloadFolderPath(DownloadFolder, installation.LocalPath);
                if (CheckFileCondition(installationCompletePath, installation.UrlSize, componentVersion.VersionNumber))
                    result.Add(componentVersion, installationCompletePath);
            }
            return result;
        }
        protected string TryCombineDownloadFolderPath(string path1, string path2)
        {
            try
            {
                return Path.Combine(path1, path2);
            }
            catch (Exception e)
            {
                _logger.Error($"Błąd tworzenia ścieżki pobierania {path2} ", e.Message);
                return string.Empty;
            }
        }
        /// <summary>
        /// The file must exist and its length must equal the expected size exactly. Then the
        /// expected version must equal its FileVersion or ProductVersion string, or be null or
        /// empty. A size of 0 or an empty path, as after TryCombineDownloadFolderPath fails,
        /// rejects the file.
        /// </summary>
        protected bool CheckFileCondition(string path, long fileSize, string version)
        {
            if (string.IsNullOrEmpty(path) || fileSize == 0)
                return false;
            FileInfo fi = new FileInfo(path);
            if (fi.Exists)
            {
                if (fi.Length == fileSize)
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(path);
                    if (fileVersionInfo.FileVersion == version || fileVersionInfo.ProductVersion == version || string.IsNullOrEmpty(version))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The relays keep the downloader as sender, so handlers see the downloader rather than
        /// this object.
        /// </summary>
        private void _downloader_DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            DownloadCompleted?.Invoke(sender, e);
        }

        private void _downloader_DownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadProgress?.Invoke(sender, e);
        }

    }
}
