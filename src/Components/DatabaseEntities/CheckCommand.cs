namespace InstalatorCore.Components.DatabaseEntities
{
    /// <summary>
    /// This class represent single registry check for data entity RegistryCheckCommand    
    /// </summary>
    public class CheckCommand
    {
        /// <summary>
        ///  Primary Key 
        /// </summary>
        public int Id { get; set; }
        ///<summary>
        /// CommandType ID
        ///</summary>
        public int CommandTypeId { get; set; }
        /// <summary>
        /// Registry subkey or file path to check
        /// </summary>
        public string CommandPath { get; set; }
        /// <summary>
        /// value result that must be compared
        /// </summary>
        public string CommandResult { get; set; }
        /// <summary>
        /// gets or sets a subkey value in registry 
        /// as example subkey exe installer version InstalledBuild 
        /// </summary>
        public string CommandValueName { get; set; }
        ///<summary>
        /// Identity specifying of component version
        ///</summary>
        public int VersionId { get; set; }
        /// <summary>
        /// get or sets conditional operators used in query
        /// example LT, GT, EQ, LE, GE
        /// </summary>
        public string Comparision { get; set; }
    }
}
