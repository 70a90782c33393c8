/*
 * Extracts a password-protected zip archive into a single folder, instalatorsxs under the user's
 * temp path, which is fixed in the constructor. Every Unzip call on an instance extracts into that
 * same folder and returns it.
 */
using Ionic.Zip;
using NLog;
using System.IO;


namespace InstalatorCore.Components
{
    public class SxsUnzip
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public string Path { get; private set; }

        public SxsUnzip()
        {
            var tmpPath = System.IO.Path.GetTempPath();
            Path = System.IO.Path.Combine(tmpPath, "instalatorsxs");
        }

        /// <summary>
        /// Returns the shared folder rather than a folder for each archive, so entries from
        /// different archives end up together there.
        /// </summary>
        public string Unzip(string path)
        {
            using (ZipFile zip = new ZipFile(path))
            {
                _logger.Info($"Rozpakowywanie pliku {path} do {Path}");
                zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                // Files left in the folder by a previous run are overwritten.
                zip.ExtractAll(Path, ExtractExistingFileAction.OverwriteSilently);
                _logger.Info($"Zakończono rozpakowywanie pliku {path} do {Path}");
            }
            return Path;
        }
    }
}
