using InstalatorCore.Components;
using InstalatorCore.Components.DatabaseEntities.Types;
using System.Collections.Generic;

namespace InstalatorCore.Configuration
{
    /// <summary>
    /// The catalog's root as its JSON holds it.
    /// </summary>
    public class InstallerConfiguration
    {
        public List<Component> Component { get; set; }
        public List<WindowsType> WindowsTypes { get; set; }
    }
}
