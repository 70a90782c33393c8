/*
 * Loads the installer catalog and prints a report from it. A RalsavelDB.json in the current folder
 * is used when present; otherwise the catalog is downloaded or taken from a saved copy. For every
 * version of each own component the report tells whether it is installed, whether it is
 * installable and which versions it depends on, and it ends with whether a restart is pending. The
 * repository reports its outcome only through events, so Main subscribes before loading, waits on
 * a shared event for up to 60 seconds, and uses a flag to tell success from failure.
 */
using InstalatorCore.Components;
using InstalatorCore.Configuration;
using InstalatorCore.Extensions;
using InstalatorCore.Windows;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace InstalatorCore.Example
{
    /// <summary>
    /// Keeps the downloaded catalog text in a file beside the program, so the next run restores it.
    /// </summary>
    internal class FileConfigurationRepositoryRestore : IConfigurationRepositoryRestore
    {
        /// <summary>
        /// Built from the program's base directory rather than the current folder, so the saved
        /// copy is found wherever the program is started from.
        /// </summary>
        private readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalsavelDB.saved.json");

        /// <summary>
        /// Null means nothing has been saved yet.
        /// </summary>
        public string Restore() => File.Exists(path) ? File.ReadAllText(path) : null;

        /// <summary>
        /// Replaces any earlier copy with the raw catalog text.
        /// </summary>
        public void Save(string installerConfiguration) => File.WriteAllText(path, installerConfiguration);
    }

    /// <summary>
    /// Loads the catalog and tells, for each own component's version, whether it is installed,
    /// whether it may be installed here and what it depends on.
    /// Usage: Example [catalog URL]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Returns 0 after printing the report, and 1 when no catalog arrived within the wait or
        /// loading failed.
        /// </summary>
        private static int Main(string[] args)
        {
            // Must be set before the repository loads, since the catalog address is taken from
            // ProgramMode.
            if (args.Length > 0)
                ProgramMode.ProductionData = args[0];

            var repository = new ConfigurationRepository(new FileConfigurationRepositoryRestore());
            var finished = new ManualResetEventSlim();
            // Both handlers set finished, so only this flag separates a successful load from a
            // failure once the wait returns.
            var loaded = false;
            // Attached before loading, because a load from a saved copy can raise this event
            // before LoadRemote returns.
            repository.DownloadedConfiguration += (sender, e) => { loaded = true; finished.Set(); };
            repository.Failed += (sender, e) =>
            {
                // Prints the inner exception's message when there is one, and otherwise the
                // exception's own message.
                Console.WriteLine("The catalog could not be loaded: " + (e.GetException().InnerException ?? e.GetException()).Message);
                finished.Set();
            };

            if (repository.LocalAvailable())
            {
                Console.WriteLine("Loading the local catalog RalsavelDB.json");
                repository.LoadLocal();
            }
            else
            {
                Console.WriteLine("Loading the catalog from " + ProgramMode.GetDataUrl() + " (or its saved copy)");
                repository.LoadRemote(quality => Console.WriteLine("Download quality: " + (quality.IsGoodQuality ? "good" : "poor")));
            }
            // A timeout goes straight to the error path; a Failed event sets finished but leaves
            // loaded false, so it ends here as well.
            if (!finished.Wait(TimeSpan.FromSeconds(60)) || !loaded)
            {
                Console.WriteLine("No catalog was loaded.");
                return 1;
            }

            var componentCheck = new ComponentCheck(new RegistryCheck());
            // Materialised once and reused for every version rather than enumerated again for each
            // check.
            var windowsTypes = repository.SelectAllWindowsTypes().ToList();
            // Takes the versions of all components, not only own ones, so dependencies on other
            // components can be resolved.
            var allVersions = repository.SelectAllComponents().SelectMany(p => p.ComponentVersion).ToList();
            foreach (var component in repository.SelectOwnComponents())
            {
                Console.WriteLine(component.ComponentName);
                foreach (var version in component.ComponentVersion)
                {
                    // CheckInstalled can yield several matches; any one match counts as installed.
                    var installed = componentCheck.CheckInstalled(version).Any();
                    var installable = componentCheck.IsInstallable(version, windowsTypes);
                    var dependencies = version.GetAllDependencies(allVersions).Select(p => p.VersionName).ToList();
                    Console.WriteLine($"  {version.VersionName}: installed {YesNo(installed)}, installable {YesNo(installable)}, "
                        + "dependencies: " + (dependencies.Any() ? string.Join(", ", dependencies) : "none"));
                }
            }
            Console.WriteLine("Restart pending: " + YesNo(new RestartPending().Check()));
            return 0;
        }

        private static string YesNo(bool value) => value ? "yes" : "no";
    }
}
