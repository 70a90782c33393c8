namespace InstalatorCore.Configuration
{
    /// <summary>
    /// DownloadPath is the folder that downloaded installers and licences go to.
    /// </summary>
    public class CatalogConfiguration
    {
        public string DownloadPath { get; set; }
    }
}
