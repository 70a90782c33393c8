/*
 * Runs an installer file with arguments, optionally headless, with the timeout defaulting to 30,
 * and returns a nullable int.
 */
using System;

namespace InstalatorCore.Instal
{
    public interface IInstallationService
    {
        int? Install(string fileName, string arguments, bool headlessMode, int timeout = 30);
        event EventHandler<InstallationCompletedEventArgs> InstallationCompleted;
    }
}
