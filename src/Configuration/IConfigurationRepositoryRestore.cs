/*
 * Stores configuration text with Save and returns it through Restore.
 */
namespace InstalatorCore.Configuration
{
    public interface IConfigurationRepositoryRestore
    {
        string Restore();
        void Save(string installerConfiguration);
    }
}
