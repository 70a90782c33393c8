/*
 * Reports whether an update is newer, applies it with Update, and raises FileSubstituted.
 */
using System;

namespace InstalatorCore.Update
{
    public interface ISelfUpdate
    {
        bool IsNewer();
        void Update();
        event EventHandler FileSubstituted;
    }
}
