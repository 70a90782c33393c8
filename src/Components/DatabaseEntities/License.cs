/*
 * License file reference with local and URL paths and a variant, tied to one component version.
 */
namespace InstalatorCore.Components.DatabaseEntities
{
    public class License
    {
        public int Id { get; set; }
        public string LocalPath { get; set; }
        public string UrlPath { get; set; }
        public string Variant { get; set; }
        public int VersionId { get; set; }
    }
}
