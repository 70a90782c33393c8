/*
 * Text entry identified by MessageKey, with language and configuration ids that may be null.
 */
namespace InstalatorCore.Components.DatabaseEntities
{
    public class GlobalMessage
    {
        public int Id { get; set; }
        public int MessageKey { get; set; }
        public string Content { get; set; }
        public int? LanguageId { get; set; }
        public int? ConfigurationId { get; set; }
        public GlobalMessage()
        {
        }
    }
}
