/*
 * Text entry identified by MessageKey and tied to one component version.
 */
namespace InstalatorCore.Components.DatabaseEntities
{
    public class Message
    {
        public int Id { get; set; }
        public int MessageKey { get; set; }
        public string Content { get; set; }
        public int VersionId { get; set; }
    }
}
