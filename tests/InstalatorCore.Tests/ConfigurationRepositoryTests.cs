/*
 * Tests ConfigurationRepository's local, remote and saved-copy loading. Local loading decrypts
 * RalsavelDB.json from the current folder, and remote loading downloads from
 * ProgramMode.ProductionData unless a saved copy exists. Results arrive only through the
 * DownloadedConfiguration and Failed events. Each test gets a fresh current folder, and the
 * process-wide current directory and data address are put back in Dispose.
 */
using InstalatorCore.Components;
using InstalatorCore.Configuration;
using InstalatorCore.Instal;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace InstalatorCore.Tests
{
    public class ConfigurationRepositoryTests : IDisposable
    {
        private class MemoryRestore : IConfigurationRepositoryRestore
        {
            /// <summary>
            /// Holds the saved catalog text in memory; a null value means no saved copy exists.
            /// </summary>
            public string Saved;
            public string Restore() => Saved;
            public void Save(string installerConfiguration) => Saved = installerConfiguration;
        }

        private readonly string previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// Captured so Dispose can restore this process-wide setting, which several tests change.
        /// </summary>
        private readonly string previousData = ProgramMode.ProductionData;
        private readonly MemoryRestore restore = new MemoryRestore();

        public ConfigurationRepositoryTests()
        {
            // LoadLocal looks for RalsavelDB.json in the current directory, so every test starts
            // in a new empty folder.
            Environment.CurrentDirectory = TestFiles.NewFolder();
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            ProgramMode.ProductionData = previousData;
        }

        /// <summary>
        /// A one-element array. Its components cover a null entry, one with a version, one with an
        /// empty version list and one with no version list.
        /// </summary>
        private static readonly string Catalog = JsonConvert.SerializeObject(new[]
        {
            new InstallerConfiguration
            {
                Component = new List<Component>
                {
                    null,
                    new Component { Id = 1, OwnProduct = true, ComponentVersion = new List<ComponentVersion>
                    {
                        new ComponentVersion { Id = 11, Installation = new Installation { LocalPath = Path.Combine("Kadry", "kadry.exe") } }
                    } },
                    new Component { Id = 2, ComponentVersion = new List<ComponentVersion>() },
                    new Component { Id = 3 }
                },
                WindowsTypes = new List<Components.DatabaseEntities.Types.WindowsType>
                {
                    new Components.DatabaseEntities.Types.WindowsType { Id = 2, WindowsTypeBuild = "7601" }
                }
            }
        });

        private static byte[] Encrypt(string text)
        {
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(CryptoHelper.Key, aes.IV))
            {
                var plain = Encoding.UTF8.GetBytes(text);
                // The IV is written in front of the ciphertext, which is the layout LoadLocal
                // decrypts.
                return aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
            }
        }

        private InstallerConfiguration Loaded(ConfigurationRepository repository, Action load)
        {
            // TrySet is used because either event may fire, and only the first outcome is kept.
            var loaded = new TaskCompletionSource<InstallerConfiguration>();
            repository.DownloadedConfiguration += (sender, e) => loaded.TrySetResult(e.InstallerConfiguration);
            repository.Failed += (sender, e) => loaded.TrySetException(e.GetException());
            load();
            // A Failed event makes Wait throw an AggregateException, which the failure tests
            // assert on; the 10-second limit fails tests that hang.
            Assert.True(loaded.Task.Wait(10000));
            return loaded.Task.Result;
        }

        [Fact]
        public void LoadLocal_DecryptsRalsavelDbInTheCurrentFolder()
        {
            File.WriteAllBytes("RalsavelDB.json", Encrypt(Catalog));
            var repository = new ConfigurationRepository(restore);

            Assert.True(repository.LocalAvailable());
            var configuration = Loaded(repository, repository.LoadLocal);

            // The null component and the one with a null version list are dropped; the one with an
            // empty list stays.
            Assert.Equal(new[] { 1, 2 }, configuration.Component.Select(p => p.Id));
            // A local load keeps LocalPath relative, while the remote load below prefixes it with
            // the download folder.
            Assert.Equal(Path.Combine("Kadry", "kadry.exe"), configuration.Component[0].ComponentVersion[0].Installation.LocalPath);
        }

        [Fact]
        public void LoadLocal_EmptyCatalogList_RaisesFailed()
        {
            File.WriteAllBytes("RalsavelDB.json", Encrypt("[]"));
            var repository = new ConfigurationRepository(restore);

            // An empty catalog array produces a Failed event instead of a configuration.
            Assert.Throws<AggregateException>(() => Loaded(repository, repository.LoadLocal));
        }

        [Fact]
        public void LoadRemote_WithoutSavedCopy_DownloadsAndSavesTheCatalog()
        {
            using (var server = new LocalServer(request => Catalog))
            {
                ProgramMode.ProductionData = server.Url + "RalsavelDB.json";
                var repository = new ConfigurationRepository(restore);
                var qualityReported = false;

                var configuration = Loaded(repository, () => repository.LoadRemote(quality => qualityReported = true));

                // Exactly one request, sent to the configured path.
                Assert.Equal("/RalsavelDB.json", server.Requests.Single().Url);
                // The raw downloaded text is stored unchanged.
                Assert.Equal(Catalog, restore.Saved);
                // Quality is reported from the download's progress, which may come after the
                // configuration event.
                Assert.True(TestFiles.Eventually(() => qualityReported));
                var downloadPath = ProgramConfiguration.Instance.ReadConfiguration().DownloadPath;
                // After a remote load, LocalPath is rooted in the configured download folder.
                Assert.Equal(Path.Combine(downloadPath, "Kadry", "kadry.exe"), configuration.Component[0].ComponentVersion[0].Installation.LocalPath);
            }
        }

        [Fact]
        public void LoadRemote_WithSavedCopy_DownloadsNothing()
        {
            using (var server = new LocalServer(request => Catalog))
            {
                ProgramMode.ProductionData = server.Url;
                restore.Saved = Catalog;
                var repository = new ConfigurationRepository(restore);

                Assert.Equal(2, Loaded(repository, () => repository.LoadRemote()).Component.Count);
                // With a saved copy, no request is made.
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void LoadRemote_DownloadOrFormatError_RaisesFailed()
        {
            // Nothing listens on a freshly found free port, so the connection fails.
            ProgramMode.ProductionData = $"http://127.0.0.1:{TestFiles.FreePort()}/RalsavelDB.json";
            var repository = new ConfigurationRepository(restore);

            Assert.Throws<AggregateException>(() => Loaded(repository, () => repository.LoadRemote()));
            using (var server = new LocalServer(request => "<html>"))
            {
                ProgramMode.ProductionData = server.Url;
                repository = new ConfigurationRepository(restore);
                // A reply that is not JSON also leads to Failed.
                Assert.Throws<AggregateException>(() => Loaded(repository, () => repository.LoadRemote()));
            }
            // Neither failure saves anything.
            Assert.Null(restore.Saved);
        }

        [Fact]
        public void Select_GivesTheLoadedCatalog()
        {
            restore.Saved = Catalog;
            var repository = new ConfigurationRepository(restore);
            // With a saved copy the load completes within this call, so the Select methods work
            // right away without waiting for an event.
            repository.LoadRemote();

            Assert.Equal(new[] { 1, 2 }, repository.SelectAllComponents().Select(p => p.Id));
            // Only component 1 is marked OwnProduct.
            Assert.Equal(new[] { 1 }, repository.SelectOwnComponents().Select(p => p.Id));
            Assert.Equal("7601", repository.SelectAllWindowsTypes().Single().WindowsTypeBuild);
        }
    }
}
