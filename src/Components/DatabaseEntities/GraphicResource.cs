/*
 * Image, logo and icon strings for a component version; VersionId may be null.
 */
namespace InstalatorCore.Components.DatabaseEntities
{
    public class GraphicResource
    {
        public int Id { get; set; }
        public string Image { get; set; }
        public string Logo { get; set; }
        public string Icon { get; set; }
        public int? VersionId { get; set; }
    }
}
