/*
 * Tests for running an installer script and unpacking a zip package. Script writes a small shell
 * script into a fresh temp folder and makes it executable. The two Install tests compare the exit
 * code it returns with the status raised through InstallationCompleted. The unzip test builds a
 * password-protected package with DotNetZip and reads back the one entry it put in.
 */
using InstalatorCore.Components;
using InstalatorCore.Instal;
using Ionic.Zip;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace InstalatorCore.Tests
{
    public class InstallationTests
    {
        private static string Script(string body)
        {
            var path = Path.Combine(TestFiles.NewFolder(), "setup.sh");
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // WaitForExit makes sure the execute bit is set before the path is returned; this
            // needs a host with chmod on its PATH.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        [Fact]
        public void Install_RunsTheInstallerAndReportsItsExitCode()
        {
            var service = new InstallationService();
            int? reported = null;
            service.InstallationCompleted += (sender, e) => reported = e.Status;

            // With a limit of 1 the script finishes in time, so the expected exit code 7 must come
            // back both as the return value and in the event.
            Assert.Equal(7, service.Install(Script("exit 7"), "", true, 1));
            Assert.Equal(7, reported);
        }

        [Fact]
        public void Install_PastTheTimeout_GivesNullAndNoEvent()
        {
            var service = new InstallationService();
            var reported = false;
            service.InstallationCompleted += (sender, e) => reported = true;

            // A limit of 0 against a three-second sleep must give null, and the completion handler
            // must never run.
            Assert.Null(service.Install(Script("sleep 3"), "", true, 0));
            Assert.False(reported);
        }

        [Fact]
        public void SxsUnzip_ExtractsThePasswordProtectedPackage()
        {
            // A random entry name keeps this file from clashing with files that earlier runs
            // extracted.
            var entry = Guid.NewGuid().ToString("N") + ".dll";
            var package = Path.Combine(TestFiles.NewFolder(), "sxs.zip");
            using (var zip = new ZipFile())
            {
                zip.Password = "ZIP_PASSWORD_PLACEHOLDER";
                zip.AddEntry(entry, "side by side");
                zip.Save(package);
            }

            var extracted = Path.Combine(new SxsUnzip().Unzip(package), entry);
            // Extracting the same package a second time must not throw, and the file from the
            // first extraction must still read correctly afterwards.
            new SxsUnzip().Unzip(package);

            Assert.Equal("side by side", File.ReadAllText(extracted));
            File.Delete(extracted);
        }
    }
}
