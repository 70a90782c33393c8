/*
 * Gives the catalog settings, read from a JSON file beside the program on every call without
 * caching. Properties that the file leaves out keep their defaults.
 */
using InstalatorCore.Windows;
using Newtonsoft.Json;
using System;
using System.IO;

namespace InstalatorCore.Configuration
{
    /// <summary>
    /// Reads CatalogConfiguration.json beside the program; without it the downloads go to the
    /// user's Downloads\PobraneRalsavel.
    /// </summary>
    public class ProgramConfiguration
    {
        private const string FileName = "CatalogConfiguration.json";

        /// <summary>
        /// The constructor is private, so this single shared instance is the only way in.
        /// </summary>
        public static ProgramConfiguration Instance { get; } = new ProgramConfiguration();

        private ProgramConfiguration()
        {
        }

        public CatalogConfiguration ReadConfiguration()
        {
            // Uses the base directory, not the current folder, so the working directory has no
            // effect.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            if (File.Exists(path))
                return JsonConvert.DeserializeObject<CatalogConfiguration>(File.ReadAllText(path));
            // The fallback sets only DownloadPath, for example
            // <profile>\Downloads\PobraneRalsavel; the folder is not created here.
            return new CatalogConfiguration { DownloadPath = Path.Combine(OSHelper.GetDownloadsPath(), "PobraneRalsavel") };
        }
    }
}
