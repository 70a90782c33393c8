/*
 * Runs an installer executable as a child process and waits up to a timeout given in minutes. The
 * exit code is reported both as the return value and through the InstallationCompleted event,
 * which is raised before returning. A null result means the process was still running when the
 * wait ended.
 */
using NLog;
using System;
using System.Diagnostics;

namespace InstalatorCore.Instal
{
    public class InstallationService : IInstallationService
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public event EventHandler<InstallationCompletedEventArgs> InstallationCompleted;

        public int? Install(string fileName, string arguments, bool headlessMode, int timeout = 30)
        {
            return StartProcess(fileName, arguments, headlessMode, timeout);
        }

        private int? StartProcess(string fileName, string arguments, bool headlessMode, int timeoutMinutes)
        {
            _logger.Info("Instalacja " + fileName + " " + arguments);
            using (Process process = new Process())
            {
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = headlessMode;
                process.Start();
                // The timeout is converted to milliseconds, so 30 minutes waits at most 1,800,000
                // ms. If the process is still running after that, it is not killed, no event is
                // raised and null is returned.
                process.WaitForExit(60000 * timeoutMinutes);
                if (process.HasExited)
                {
                    InstallationCompleted?.Invoke(this, new InstallationCompletedEventArgs(process.ExitCode));
                    return process.ExitCode;
                }
            }
            return null;
        }
    }
}
