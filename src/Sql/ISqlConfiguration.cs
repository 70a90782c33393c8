/*
 * Configures a named SQL instance and reports success as a boolean.
 */
namespace InstalatorCore.Sql
{
    public interface ISqlConfiguration
    {
        bool Configure(string instanceName);
    }
}
