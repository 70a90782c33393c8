/*
 * Named Windows release with its version and build, all stored as strings.
 */
namespace InstalatorCore.Components.DatabaseEntities.Types
{
    public class WindowsType
    {
        public int Id { get; set; }
        public string WindowsTypeName { get; set; }
        public string WindowsTypeVersion { get; set; }
        public string WindowsTypeBuild { get; set; }
    }
}
