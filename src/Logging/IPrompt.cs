/*
 * Shows a prompt and delivers its boolean answer through the callback rather than a return value.
 */
using System;

namespace InstalatorCore.Logging
{
    public interface IPrompt
    {
        void ShowPrompt(Action<bool> callback);
    }
}
