/*
 * Checks how installed copies are found through current-user uninstall entries: each test writes
 * one or two entries under fixed key names with Entry, calls Existing.Find, and compares the
 * folder and version it reports. xUnit builds a fresh instance for each test and calls Dispose
 * afterwards, so both keys are removed and no entry leaks into the next test.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace EmberSetup.Tests
{
    public class ExistingTests : IDisposable
    {
        private const string List = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        // Entries are listed in name order, so A is read before B.
        private const string A = "EmberSetup.Tests A", B = "EmberSetup.Tests B";
        /// <summary>
        /// The space in "My Apps" lets the tests tell quoted from unquoted uninstall strings.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "My Apps", "Fireleaf");
        private static readonly string Exe = Path.Combine(Folder, "Fireleaf.exe");

        private static void Entry(string key, string name, string uninstall, string version)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(List + "\\" + key))
            {
                k.SetValue("DisplayName", name);
                k.SetValue("UninstallString", uninstall);
                // A null version leaves DisplayVersion unset, which the tests expect back as a
                // null Version.
                if (version != null) k.SetValue("DisplayVersion", version);
            }
        }

        public void Dispose()
        {
            using (RegistryKey root = Registry.CurrentUser.OpenSubKey(List, true))
            {
                // Passing false means no exception when a key was never written, as in tests that
                // only create A.
                root.DeleteSubKey(A, false);
                root.DeleteSubKey(B, false);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FolderComesFromTheUninstallString(bool quoted)
        {
            Entry(A, "Fireleaf", quoted ? "\"" + Exe + "\" /S" : Exe + " /S", "1.2.3");
            Existing found = Existing.Find();
            // Unquoted, the path is cut at the space in "My Apps".
            Assert.Equal(quoted ? Folder : Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar), found.Folder);
            Assert.Equal("1.2.3", found.Version);
        }

        [Theory]
        [InlineData("Fireleaf", true)]
        [InlineData("Fireleaf 2", true)]
        [InlineData("Ember", true)]
        [InlineData("Ember Beta", true)]
        [InlineData("Fireleafx", false)]
        [InlineData("Emberx", false)]
        public void MatchesTheNamesAloneOrFollowedByASpace(string name, bool matches)
        {
            Entry(A, name, "\"" + Exe + "\"", null);
            Existing found = Existing.Find();
            // Non-matching names expect Find to return null, so found is checked before its Folder
            // is read.
            Assert.Equal(matches ? Folder : null, found == null ? null : found.Folder);
        }

        [Fact]
        public void AnEntryWithNoUsablePathIsSkippedForTheNextMatch()
        {
            // No closing quote leaves an empty path.
            Entry(A, "Fireleaf", "\"" + Exe, "1.0.0");
            Entry(B, "Ember", "\"" + Exe + "\"", null);
            Existing found = Existing.Find();
            Assert.Equal(Folder, found.Folder);
            // The version comes from B, which has none, so A's 1.0.0 is not carried over to the
            // match.
            Assert.Null(found.Version);
        }
    }
}
