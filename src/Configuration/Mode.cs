/*
 * Two program modes, Production and Test, with explicit values zero and one.
 */
namespace InstalatorCore.Configuration
{
    public enum Mode
    {
        Production = 0,
        Test = 1,
    }
}
