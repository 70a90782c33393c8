/*
 * Windows limits for one component version. IsInstallable treats a null Win32 or Win64 as meaning
 * that bitness is not supported.
 */
namespace InstalatorCore.Components.DatabaseEntities
{
    public class Requirement
    {
        public int Id { get; set; }
        public bool? Win32 { get; set; }
        public bool? Win64 { get; set; }
        public int? DesktopOSMin { get; set; }
        public int? DesktopOSMax { get; set; }
        public int? ServerOSMin { get; set; }
        public int? ServerOSMax { get; set; }
        public bool RequiredBySystem { get; set; }
        public int VersionId { get; set; }
    }
}
