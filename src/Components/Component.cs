/*
 * Holds the installer's component catalog and reads what Windows lists as installed. Component and
 * ComponentVersion are plain property bags: a component holds a list of versions, and each version
 * carries its requirement, installation, dependencies, messages, graphics, licenses and check
 * commands, with ComponentId pointing back to its component. ProductDetails describes one
 * installed product. Its Guid constructor fills it from the Uninstall registry entry named by that
 * Guid, trying the 32-bit registry view before the 64-bit one; the other constructors build the
 * object without touching the registry. All ProductDetails setters are protected, so values are
 * set only in its constructors or in a subclass.
 */
using System;
using System.Collections.Generic;

namespace InstalatorCore.Components
{
    /// <summary>
    /// Id is the key that ComponentEqualityComparer compares. ComponentVersion has no initializer,
    /// so it stays null until something assigns a list.
    /// </summary>
    public class Component
    {
        public int Id { get; set; }
        public string ComponentName { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
        public int ConfigurationId { get; set; }
        public bool OwnProduct { get; set; }
        /// <summary>
        /// Nullable, so a component may have no display position at all.
        /// </summary>
        public int? DisplayOrder { get; set; }
        public bool SuggestSql { get; set; }
        public bool SuggestDemo { get; set; }
        public List<ComponentVersion> ComponentVersion { get; set; }
    }

    /// <summary>
    /// One release of a component. VersionEqualityComparer treats two instances as the same release
    /// when their Id values match, whatever the other fields hold.
    /// </summary>
    public class ComponentVersion
    {
        public int Id { get; set; }
        public Guid? UpgradeCode { get; set; }
        public string VersionName { get; set; }
        public string Symbol { get; set; }
        public string Description { get; set; }
        public DateTime? Released { get; set; }
        public int ComponentId { get; set; }
        /// <summary>
        /// Kept as text; nothing here parses or compares it as a version.
        /// </summary>
        public string VersionNumber { get; set; }
        public bool IsBlocked { get; set; }
        public DatabaseEntities.Requirement Requirement { get; set; }
        public Instal.Installation Installation { get; set; }
        public List<DatabaseEntities.Depends> Depends { get; set; }
        public List<DatabaseEntities.Message> Message { get; set; }
        public List<DatabaseEntities.GraphicResource> GraphicResource { get; set; }
        public List<DatabaseEntities.License> License { get; set; }
        public List<DatabaseEntities.CheckCommand> CheckCommand { get; set; }
    }

    /// <summary>
    /// Snapshot of one product's Uninstall registry entry. After the Guid constructor, IsInstalled
    /// tells whether an entry was found, and the other properties hold what was read from it.
    /// </summary>
    public class ProductDetails
    {
        #region Properties
        /// <summary>
        /// Only the Guid constructor sets Id; the other two leave it at its default.
        /// </summary>
        public Guid Id { get; protected set; }
        public bool IsInstalled { get; protected set; }
        public string Comments { get; protected set; }
        public string Contact { get; protected set; }
        public string DisplayName { get; protected set; }
        public string DisplayVersion { get; protected set; }
        public uint EstimatedSize { get; protected set; }
        public Uri HelpLink { get; protected set; }
        public string HelpTelephone { get; protected set; }
        /// <summary>
        /// Stays null unless the InstallDate value is a valid eight-digit year-month-day string;
        /// only the date part is kept.
        /// </summary>
        public DateTime? InstallDate { get; protected set; }
        public string InstallLocation { get; protected set; }
        public string InstallSource { get; protected set; }
        public uint Language { get; protected set; }
        public bool NoModify { get; protected set; }
        public bool NoRemove { get; protected set; }
        public bool NoRepair { get; protected set; }
        public string ModifyPath { get; protected set; }
        public string ProductID { get; protected set; }
        public string Publisher { get; protected set; }
        public string QuietUninstallString { get; protected set; }
        public string Readme { get; protected set; }
        public string UninstallString { get; protected set; }
        public Uri URLInfoAbout { get; protected set; }
        public Uri URLUpdateInfo { get; protected set; }
        /// <summary>
        /// Built from the packed Version DWORD, not from DisplayVersion or from VersionMajor and
        /// VersionMinor.
        /// </summary>
        public Version Version { get; protected set; }
        public uint VersionMajor { get; protected set; }
        public uint VersionMinor { get; protected set; }
        public uint WindowsInstaller { get; protected set; }
        #endregion

        #region Constructor
        public ProductDetails()
        {
        }

        /// <summary>
        /// Sets only the name, version and install flag given by the caller, with no registry
        /// lookup; every other property stays at its default.
        /// </summary>
        public ProductDetails(string name, string version, bool isInstalled)
        {
            this.DisplayName = name;
            this.DisplayVersion = version;
            this.IsInstalled = isInstalled;
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Reads HKLM through the 32-bit view first and falls back to the 64-bit view only when
        /// that read returns false, so an entry present in both views is read from the 32-bit one.
        /// </summary>
        public ProductDetails(Guid id)
        {
            this.Id = id;

            // Check 32-bit registry
            using (Microsoft.Win32.RegistryKey localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                this.IsInstalled = ReadInformation(localKey);

            // Check 64-bit registry if not found
            if (!this.IsInstalled)
                using (Microsoft.Win32.RegistryKey localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    this.IsInstalled = ReadInformation(localKey);
        }

        /// <summary>
        /// Opens the Uninstall subkey for this Guid under the given base key and copies each known
        /// value into a property, returning false when the subkey is missing. Missing values become
        /// defaults: Convert.ToString gives an empty string for null, Convert.ToUInt32 gives 0 and
        /// Convert.ToBoolean gives false.
        /// </summary>
        protected bool ReadInformation(Microsoft.Win32.RegistryKey baseKey)
        {
            // The "B" format gives the braced, hyphenated form of the Guid, which becomes the
            // subkey name below.
            string name = Id.ToString("B", System.Globalization.CultureInfo.InvariantCulture);

            // OpenSubKey returns null when the path is absent, and that is the not-installed case.
            using (Microsoft.Win32.RegistryKey productKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + name))
                if (productKey != null)
                {
                    Comments = Convert.ToString(productKey.GetValue("Comments"), System.Globalization.CultureInfo.InvariantCulture);
                    Contact = Convert.ToString(productKey.GetValue("Contact"), System.Globalization.CultureInfo.InvariantCulture);
                    DisplayName = Convert.ToString(productKey.GetValue("DisplayName"), System.Globalization.CultureInfo.InvariantCulture);
                    DisplayVersion = Convert.ToString(productKey.GetValue("DisplayVersion"), System.Globalization.CultureInfo.InvariantCulture);
                    EstimatedSize = Convert.ToUInt32(productKey.GetValue("EstimatedSize"), System.Globalization.CultureInfo.InvariantCulture);
                    // A missing HelpLink becomes an empty string and a malformed one stays invalid
                    // text; either way the Uri constructor throws, and the empty catch leaves
                    // HelpLink null.
                    try
                    {
                        HelpLink = new Uri(Convert.ToString(productKey.GetValue("HelpLink"), System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch (Exception) { }
                    HelpTelephone = Convert.ToString(productKey.GetValue("HelpTelephone"), System.Globalization.CultureInfo.InvariantCulture);

                    // The date is parsed only when the value exists; text that is not exactly
                    // yyyyMMdd leaves InstallDate null instead of throwing.
                    var installDateValue = productKey.GetValue("InstallDate");
                    if (installDateValue != null)
                    {
                        DateTime installDate;
                        if (DateTime.TryParseExact(Convert.ToString(installDateValue, System.Globalization.CultureInfo.InvariantCulture), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out installDate))
                            InstallDate = installDate.Date;
                    }

                    InstallLocation = Convert.ToString(productKey.GetValue("InstallLocation"), System.Globalization.CultureInfo.InvariantCulture);
                    InstallSource = Convert.ToString(productKey.GetValue("InstallSource"), System.Globalization.CultureInfo.InvariantCulture);
                    Language = Convert.ToUInt32(productKey.GetValue("Language"), System.Globalization.CultureInfo.InvariantCulture);
                    NoModify = Convert.ToBoolean(productKey.GetValue("NoModify"), System.Globalization.CultureInfo.InvariantCulture);
                    NoRemove = Convert.ToBoolean(productKey.GetValue("NoRemove"), System.Globalization.CultureInfo.InvariantCulture);
                    NoRepair = Convert.ToBoolean(productKey.GetValue("NoRepair"), System.Globalization.CultureInfo.InvariantCulture);
                    ModifyPath = Convert.ToString(productKey.GetValue("ModifyPath"), System.Globalization.CultureInfo.InvariantCulture);
                    ProductID = Convert.ToString(productKey.GetValue("ProductID"), System.Globalization.CultureInfo.InvariantCulture);
                    Publisher = Convert.ToString(productKey.GetValue("Publisher"), System.Globalization.CultureInfo.InvariantCulture);
                    QuietUninstallString = Convert.ToString(productKey.GetValue("QuietUninstallString"), System.Globalization.CultureInfo.InvariantCulture);
                    Readme = Convert.ToString(productKey.GetValue("Readme"), System.Globalization.CultureInfo.InvariantCulture);
                    UninstallString = Convert.ToString(productKey.GetValue("UninstallString"), System.Globalization.CultureInfo.InvariantCulture);
                    // Same pattern as HelpLink: URLInfoAbout and URLUpdateInfo stay null when the
                    // value is absent or is not a valid absolute URI.
                    try
                    {
                        URLInfoAbout = new Uri(Convert.ToString(productKey.GetValue("URLInfoAbout"), System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch (Exception) { }
                    try
                    {
                        URLUpdateInfo = new Uri(Convert.ToString(productKey.GetValue("URLUpdateInfo"), System.Globalization.CultureInfo.InvariantCulture));
                    }
                    catch (Exception) { }

                    // The packed DWORD puts major in the top byte and minor in the next byte, with
                    // the build in the low 16 bits; e.g. 0x0A020304 gives 10.2.772.
                    uint convertedValue = Convert.ToUInt32(productKey.GetValue("Version"), System.Globalization.CultureInfo.InvariantCulture);
                    // A missing Version value converts to 0 and gives 0.0.0 rather than null.
                    Version = new System.Version((byte)((convertedValue & 0xFF000000) >> 24), (byte)((convertedValue & 0xFF0000) >> 16), (ushort)(convertedValue & 0xFFFF));

                    VersionMajor = Convert.ToUInt32(productKey.GetValue("VersionMajor"), System.Globalization.CultureInfo.InvariantCulture);
                    VersionMinor = Convert.ToUInt32(productKey.GetValue("VersionMinor"), System.Globalization.CultureInfo.InvariantCulture);
                    WindowsInstaller = Convert.ToUInt32(productKey.GetValue("WindowsInstaller"), System.Globalization.CultureInfo.InvariantCulture);

                    // Version has just been assigned a new object, so this is true whenever the
                    // subkey opened; false comes only from the missing-subkey path below.
                    return Version != null;
                }
            return false;
        }
        #endregion

    }
}
