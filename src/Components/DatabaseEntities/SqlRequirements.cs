/*
 * Minimum SQL Server version and allowed editions, stored as strings, for one configuration.
 */
namespace InstalatorCore.Components.DatabaseEntities
{
    public class SqlRequirements
    {
        public int Id { get; set; }
        public string MinVersion { get; set; }
        public string Editions { get; set; }
        public int ConfigurationId { get; set; }
    }
}
