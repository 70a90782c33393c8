namespace InstalatorCore.Components.DatabaseEntities.Types
{
    /// <summary>
    /// This class is mapped to database schema Command Type
    /// </summary>
    public class CommandType
    {
        /// <summary>
        /// Ids 3, 4 and 5 are read by ComponentCheck as its command types.
        /// </summary>
        public int Id { get; set; }
        public string CommandTypeName { get; set; }
    }
}
