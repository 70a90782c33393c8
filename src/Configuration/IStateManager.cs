/*
 * Saves, loads and removes one object at the location held in Path.
 */
namespace InstalatorCore.Configuration
{
    public interface IStateManager
    {
        string Path { get; set; }
        bool Save(object item);

        T Load<T>();

        bool Remove();
    }
}
