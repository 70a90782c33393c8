/*
 * Tests FileHelper's checksum, file checks, moving and folder creation on files in a fresh folder.
 * CheckFileCondition decides by the hash when one is given, otherwise by the file version when one
 * is given, and otherwise by the size.
 */
using InstalatorCore.Windows;
using System;
using System.IO;
using Xunit;

namespace InstalatorCore.Tests
{
    public class FileHelperTests
    {
        private readonly string folder = TestFiles.NewFolder();

        private string File3Bytes()
        {
            var path = Path.Combine(folder, "setup.exe");
            File.WriteAllText(path, "abc");
            return path;
        }

        [Fact]
        public void VerifiesByHash_MovesDatesAndMakesFolders()
        {
            var path = File3Bytes();
            var hash = FileHelper.CalculateSha256Checksum(path);
            var target = Path.Combine(folder, "Kadry", "setup.exe");

            // The SHA-256 of the three bytes written is reported in uppercase hex.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", hash);
            // The lowercase copy still matches, so the hash comparison ignores case, and size 0
            // does not matter when a hash is given.
            Assert.True(FileHelper.CheckFileCondition(path, 0, null, hash.ToLowerInvariant()));
            // Creates the missing Kadry folder that is the target's parent.
            Assert.True(FileHelper.DirectoryExistsOrTryCreate(target));
            Assert.True(Directory.Exists(Path.GetDirectoryName(target)));
            Assert.True(FileHelper.MoveRenameFile(path, target));
            Assert.True(FileHelper.SetFileCreatedTime(target, new DateTime(2020, 1, 2)));
            // The source is already gone, so the second move reports false instead of throwing.
            Assert.False(FileHelper.MoveRenameFile(path, target));
            // A missing file gives an empty checksum.
            Assert.Equal(string.Empty, FileHelper.CalculateSha256Checksum(path));
        }

        [Fact]
        public void CheckFileCondition_AGivenHashDecidesAlone()
        {
            // The size 3 is right, but the wrong hash alone makes the check fail.
            Assert.False(FileHelper.CheckFileCondition(File3Bytes(), 3, null, "00"));
        }

        [Fact]
        public void CheckFileCondition_WithoutHashOrVersion_DecidesBySize()
        {
            var path = File3Bytes();

            Assert.True(FileHelper.CheckFileCondition(path, 3, null, null));
            Assert.False(FileHelper.CheckFileCondition(path, 4, null, null));
            // An empty version string also falls back to the size check.
            Assert.False(FileHelper.CheckFileCondition(path, 4, "", null));
        }

        [Fact]
        public void CheckFileCondition_WithVersion_DecidesByFileVersion()
        {
            var assembly = typeof(FileHelperTests).Assembly.Location;

            Assert.True(FileHelper.CheckFileCondition(assembly, 1, "1.0.0.0", null));
            Assert.False(FileHelper.CheckFileCondition(assembly, 1, "2.0.0.0", null));
        }
    }
}
