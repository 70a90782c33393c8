/*
 * Contract for downloading a component version into DownloadFolder and cancelling that download.
 * It also offers file helpers that create folders and move, date or delete files, each returning a
 * bool. ValidateDownloads maps versions to strings, and progress and completion arrive through
 * events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;

namespace InstalatorCore.Components
{
    public interface IComponentVersionDownload
    {
        string DownloadFolder { get; set; }
        string TemporaryFileExtension { get; set; }
        string Download(ComponentVersion componentVersion);
        void Cancel();
        bool MoveRenameFile(string currentPath, string destinationPath);
        bool CreateFolder(string path);
        bool SetFileCreationDateTime(string path, DateTime creationDateTime);
        bool DeleteFile(string path);
        Dictionary<ComponentVersion, string> ValidateDownloads(List<ComponentVersion> componentVersions);
        event EventHandler<DownloadProgressChangedEventArgs> DownloadProgress;
        event EventHandler<AsyncCompletedEventArgs> DownloadCompleted;
    }
}
