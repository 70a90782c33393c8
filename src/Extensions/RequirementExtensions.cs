/*
 * Converts a requirement's desktop and server minimum and maximum OS references into numeric build
 * numbers by looking each id up in a supplied list of WindowsType rows. All four methods follow
 * the same pattern and differ only in which requirement property they match. A result of 0 stands
 * for an empty list, no matching row or a build text that does not parse.
 */
using InstalatorCore.Components.DatabaseEntities;
using InstalatorCore.Components.DatabaseEntities.Types;
using System.Collections.Generic;
using System.Linq;

namespace InstalatorCore.Extensions
{
    public static class RequirementExtensions
    {
        public static int GetDesktopOSMinBuild(this Requirement requirement, List<WindowsType> windowsTypes)
        {
            if (windowsTypes.Any())
            {
                // Takes the WindowsTypeBuild of the first row whose Id equals DesktopOSMin and
                // parses it. With no matching row FirstOrDefault yields null, which TryParse
                // rejects, so build stays 0. For example, a matching row with build "7601" returns
                // 7601, while one with "abc" returns 0.
                int.TryParse(windowsTypes.Where(windowsType => windowsType.Id == requirement.DesktopOSMin)
                                .Select(p => p.WindowsTypeBuild).FirstOrDefault(), out int build);
                return build;
            }
            return 0;
        }

        public static int GetDesktopOSMaxBuild(this Requirement requirement, List<WindowsType> windowsTypes)
        {
            if (windowsTypes.Any())
            {
                int.TryParse(windowsTypes.Where(windowsType => windowsType.Id == requirement.DesktopOSMax)
                                .Select(p => p.WindowsTypeBuild).FirstOrDefault(), out int build);
                return build;
            }
            return 0;
        }

        public static int GetServerOSMinBuild(this Requirement requirement, List<WindowsType> windowsTypes)
        {
            if (windowsTypes.Any())
            {
                int.TryParse(windowsTypes.Where(windowsType => windowsType.Id == requirement.ServerOSMin)
                                .Select(p => p.WindowsTypeBuild).FirstOrDefault(), out int build);
                return build;
            }
            return 0;
        }

        public static int GetServerOSMaxBuild(this Requirement requirement, List<WindowsType> windowsTypes)
        {
            if (windowsTypes.Any())
            {
                int.TryParse(windowsTypes.Where(windowsType => windowsType.Id == requirement.ServerOSMax)
                                .Select(p => p.WindowsTypeBuild).FirstOrDefault(), out int build);
                return build;
            }
            return 0;
        }
    }
}
