/*
 * Contract for finding installed product details of a component version, deciding installability
 * against Windows types, and locating a component's running processes.
 */
using InstalatorCore.Components.DatabaseEntities.Types;
using System.Collections.Generic;
using System.Diagnostics;

namespace InstalatorCore.Components
{
    public interface IComponentCheck
    {
        IEnumerable<ProductDetails> CheckInstalled(ComponentVersion version);
        bool IsInstallable(ComponentVersion version, List<WindowsType> windowsTypes);
        Process[] FindRunningProcess(Component component);
    }
}
