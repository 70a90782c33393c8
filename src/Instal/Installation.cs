/*
 * Plain data record for one installation entry. It holds its order, version id, optional Windows
 * type id, command and target path, local and remote locations with their sizes, a local flag, a
 * modification time, a file version and a hash, and it has no behavior.
 */
using System;

namespace InstalatorCore.Instal
{
    public class Installation
    {
        public int Id { get; set; }
        public int InstallationOrder { get; set; }
        public int VersionId { get; set; }
        public int? WindowsTypeId { get; set; }
        public string InstallationCommand { get; set; }
        public string InstallationPath { get; set; }
        public long LocalSize { get; set; }
        public long UrlSize { get; set; }
        public string UrlPath { get; set; }
        public string UrlPath2 { get; set; }
        public string LocalPath { get; set; }
        public bool IsLocal { get; set; }
        public DateTime Modified { get; set; }
        public string FileVersion { get; set; }
        public string Hash { get; set; }
    }
}
