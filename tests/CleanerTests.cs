/*
 * Tests scanning and cleaning of single categories from Cleaner.BuildCategories, looked up by
 * their display names. Each test plants files, folders or registry values in the redirected
 * locations and runs ScanCategory to fill Files, Count and Size. It then runs CleanCategoryAtomic
 * and checks the Deleted, DeletedSize, Skipped and NoPerm counters against what remains on disk or
 * in the registry. Tests may overwrite Roots or CmdLine on the category they fetched, to point it
 * at planted data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PureCleaner.Tests
{
    /// <summary>
    /// Junk scan and clean through Cleaner, as MainForm's workers call it. tests/run.sh points HOME,
    /// TMPDIR, the trash, Mono's registry and %windir% at a folder of the run's own.
    /// </summary>
    public class CleanerTests
    {
        private static CleanCategory Category(string name)
        {
            // Find returns null when no category has that exact name, so a test would then fail
            // with a NullReferenceException at its first use.
            return Cleaner.BuildCategories().Find(c => c.Name == name);
        }

        private static string MakeFile(string path, int size)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Files are zero-filled; only their length matters, because the tests check sizes.
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        [Fact]
        public void TempFilesAreScannedThenDeleted()
        {
            // Sizes 1000 and 3000 give at least 4000; the checks use "at least" because the temp
            // folder may hold other files.
            string a = MakeFile(Path.Combine(Path.GetTempPath(), "junk", "a.tmp"), 1000);
            string b = MakeFile(Path.Combine(Path.GetTempPath(), "junk", "deep", "b.tmp"), 3000);
            CleanCategory c = Category("用户临时文件 (Temp)");

            Cleaner.ScanCategory(c);
            Assert.Contains(a, c.Files);
            Assert.Contains(b, c.Files);
            Assert.True(c.Size >= 4000);

            Cleaner.CleanCategoryAtomic(c);
            Assert.False(File.Exists(a));
            Assert.False(File.Exists(b));
            Assert.True(c.Deleted >= 2);
            Assert.True(c.DeletedSize >= 4000);
        }

        [Fact]
        public void PatternsStayInTheTopFolderAndEmptyRootsAreRemoved()
        {
            string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Explorer");
            // Only thumbcache_32.db at the top of the Explorer folder should match. notes.txt has
            // another name and iconcache_16.db sits in a subfolder, so this pattern must not
            // search subfolders.
            string thumb = MakeFile(Path.Combine(explorer, "thumbcache_32.db"), 100);
            string other = MakeFile(Path.Combine(explorer, "notes.txt"), 100);
            string deep = MakeFile(Path.Combine(explorer, "sub", "iconcache_16.db"), 100);
            CleanCategory icons = Category("缩略图 / 图标缓存");
            Cleaner.ScanCategory(icons);
            Assert.Equal(new List<string> { thumb }, icons.Files);
            Cleaner.CleanCategoryAtomic(icons);
            Assert.False(File.Exists(thumb));
            Assert.True(File.Exists(other) && File.Exists(deep));

            string download = Path.Combine(Environment.GetEnvironmentVariable("windir"), "SoftwareDistribution", "Download");
            MakeFile(Path.Combine(download, "update.cab"), 500);
            CleanCategory updates = Category("Windows 更新缓存");
            Cleaner.ScanCategory(updates);
            // One planted file gives Count 1, and cleaning removes the Download folder itself, not
            // only its contents.
            Assert.Equal(1, updates.Count);
            Cleaner.CleanCategoryAtomic(updates);
            Assert.False(Directory.Exists(download));
        }

        [Fact]
        public void RecycleBinIsCountedAndEmptied()
        {
            string trash = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Trash");
            MakeFile(Path.Combine(trash, "files", "old.txt"), 3000);
            MakeFile(Path.Combine(trash, "files", "folder", "inner.txt"), 500);
            MakeFile(Path.Combine(trash, "info", "old.txt.trashinfo"), 60);
            MakeFile(Path.Combine(trash, "info", "folder.trashinfo"), 60);
            CleanCategory c = Category("回收站");

            Cleaner.ScanCategory(c);
            // Count is the two top-level entries under files (old.txt and folder), and Size is
            // 3000 + 500 = 3500; the .trashinfo files under info add to neither.
            Assert.Equal(2, c.Count);
            Assert.Equal(3500, c.Size);

            Cleaner.CleanCategoryAtomic(c);
            Assert.Equal(0, c.Skipped);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "files")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "info")));
            // A second scan confirms nothing is left to count.
            Cleaner.ScanCategory(c);
            Assert.Equal(0, c.Count);
        }

        [Fact]
        public void WholeFoldersAndCommandsAreCleaned()
        {
            CleanCategory old = Category("旧系统文件 (Windows.old)");
            string dir = Path.Combine(Path.GetTempPath(), "Windows.old");
            MakeFile(Path.Combine(dir, "Windows", "system.dll"), 2000);
            // Roots is replaced so the scan looks at the planted folder; the whole folder counts
            // as one item of 2000 bytes and one deletion.
            old.Roots = new List<string> { dir };
            Cleaner.ScanCategory(old);
            Assert.Equal(1, old.Count);
            Assert.Equal(2000, old.Size);
            Cleaner.CleanCategoryAtomic(old);
            Assert.False(Directory.Exists(dir));
            Assert.Equal(1, old.Deleted);

            // DISM.exe and vssadmin.exe are found on PATH and exit 0; a missing program is a Win32Exception.
            foreach (string name in new[] { "Windows 组件库冗余 (WinSxS)", "旧系统还原点" })
            {
                CleanCategory cmd = Category(name);
                Cleaner.ScanCategory(cmd);
                // Each command category reports one item on scan and one deletion when its command
                // exits with 0.
                Assert.Equal(1, cmd.Count);
                Cleaner.CleanCategoryAtomic(cmd);
                Assert.Equal(1, cmd.Deleted);
            }
            CleanCategory missing = Category("旧系统还原点");
            // Points the category at a program that cannot be found, which must count under NoPerm
            // rather than Deleted.
            missing.CmdLine = "no-such-program.exe /x";
            Cleaner.CleanCategoryAtomic(missing);
            Assert.Equal(0, missing.Deleted);
            Assert.Equal(1, missing.NoPerm);
        }

        /// <summary>
        /// Relative path of the uninstall entries, created here under HKCU.
        /// </summary>
        private const string Uninstall = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        private static void SetValues(RegistryKey root, string sub, params string[] nameValues)
        {
            using (RegistryKey k = root.CreateSubKey(sub))
            {
                // nameValues must hold name/value pairs in turn: even indexes are names, odd
                // indexes are values.
                for (int i = 0; i < nameValues.Length; i += 2) k.SetValue(nameValues[i], nameValues[i + 1]);
            }
        }

        private static bool KeyExists(RegistryKey root, string sub)
        {
            // OpenSubKey returns null for a missing key, and using accepts a null resource.
            using (RegistryKey k = root.OpenSubKey(sub)) return k != null;
        }

        [Fact]
        public void InvalidRegistryEntriesAreFoundAndRemoved()
        {
            string missing = Path.Combine(Path.GetTempPath(), "gone", "app.exe");
            string present = MakeFile(Path.Combine(Path.GetTempPath(), "here", "app.exe"), 10);
            SetValues(Registry.CurrentUser, Uninstall + "\\GoneApp", "DisplayName", "Gone", "InstallLocation", Path.GetDirectoryName(missing));
            SetValues(Registry.CurrentUser, Uninstall + "\\LiveApp", "DisplayIcon", present);
            SetValues(Registry.CurrentUser, Uninstall + "\\MsiApp", "UninstallString", "MsiExec.exe /X{1}");
            SetValues(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\gone.exe", "", missing);
            // Ghost names a missing file once its quotes and argument are removed. XG_OFF_Ghost
            // names the same missing file but must be kept, and Live names an existing one.
            SetValues(Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "Ghost", "\"" + missing + "\" -tray", "XG_OFF_Ghost", missing, "Live", present);
            // Unquoted paths with spaces, an icon index and a bare program name are live entries.
            string spaced = MakeFile(Path.Combine(Path.GetTempPath(), "My App", "app.exe"), 10);
            SetValues(Registry.CurrentUser, Uninstall + "\\SpacedIcon", "DisplayIcon", spaced + ",0");
            SetValues(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\spaced.exe", "", spaced);
            SetValues(Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "Spaced", spaced + " -tray", "Bare", "app.exe -tray");
            CleanCategory c = Category("注册表无效项");

            Cleaner.ScanCategory(c);
            // Three invalid entries: GoneApp with its missing InstallLocation, the gone.exe App
            // Paths key, and the Ghost Run value. The MsiExec entry and the spaced and bare
            // entries count as live.
            Assert.Equal(3, c.Count);
            // Mono's registry keeps key names in lower case.
            Assert.Contains(c.Files, f => f.Equals("HKCU|" + Uninstall + "\\GoneApp|Gone", StringComparison.OrdinalIgnoreCase));

            // Each registry item in Files takes the form root|key|name. Cleaning removes whole
            // keys for the uninstall and App Paths entries but only the value for Run.
            Cleaner.CleanCategoryAtomic(c);
            Assert.Equal(3, c.Deleted);
            Assert.False(KeyExists(Registry.CurrentUser, Uninstall + "\\GoneApp"));
            Assert.False(KeyExists(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\gone.exe"));
            Assert.True(KeyExists(Registry.CurrentUser, Uninstall + "\\LiveApp"));
            Assert.True(KeyExists(Registry.CurrentUser, Uninstall + "\\MsiApp"));
            Assert.True(KeyExists(Registry.CurrentUser, Uninstall + "\\SpacedIcon"));
            Assert.True(KeyExists(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\spaced.exe"));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"))
            {
                Assert.Null(run.GetValue("Ghost"));
                Assert.NotNull(run.GetValue("XG_OFF_Ghost"));
                Assert.NotNull(run.GetValue("Live"));
                Assert.NotNull(run.GetValue("Spaced"));
                Assert.NotNull(run.GetValue("Bare"));
            }
        }

        [Fact]
        public void UninstallResidueIsRemovedOnlyWhereItIsSafe()
        {
            // LeftOver's folder holds data but not the uninstaller its UninstallString names, so
            // it is residue. Installed still holds its uninstaller and must stay.
            string left = Path.Combine(Path.GetTempPath(), "Apps", "LeftOver");
            MakeFile(Path.Combine(left, "data", "cache.bin"), 700);
            string kept = Path.Combine(Path.GetTempPath(), "Apps", "Installed");
            string uninst = MakeFile(Path.Combine(kept, "uninst.exe"), 10);
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            SetValues(Registry.CurrentUser, Uninstall + "\\LeftOver", "InstallLocation", left, "UninstallString", "\"" + Path.Combine(left, "uninst.exe") + "\" /S");
            SetValues(Registry.CurrentUser, Uninstall + "\\Installed", "InstallLocation", kept, "UninstallString", uninst);
            string spaced = Path.Combine(Path.GetTempPath(), "Apps", "My App");
            string spacedUninst = MakeFile(Path.Combine(spaced, "uninst.exe"), 10);
            // An unquoted path with spaces followed by /S must still resolve to the existing
            // uninstaller, so this entry is not residue.
            SetValues(Registry.CurrentUser, Uninstall + "\\Spaced", "InstallLocation", spaced, "UninstallString", spacedUninst + " /S");
            // A folder holding special folders (the profile) is never residue, nor is an msiexec entry.
            SetValues(Registry.CurrentUser, Uninstall + "\\Profile", "InstallLocation", home, "UninstallString", Path.Combine(home, "none.exe"));
            // An msiexec entry pointing at the same LeftOver folder must add no second item.
            SetValues(Registry.CurrentUser, Uninstall + "\\Msi", "InstallLocation", left, "UninstallString", "msiexec /x{2}");
            CleanCategory c = Category("软件卸载残留");

            Cleaner.ScanCategory(c);
            Assert.Equal(1, c.Count);
            Assert.Equal(700, c.Size);

            Cleaner.CleanCategoryAtomic(c);
            // Deleted is 2, the LeftOver folder plus its uninstall key, while DeletedSize counts
            // only the 700-byte file.
            Assert.Equal(2, c.Deleted);
            Assert.Equal(700, c.DeletedSize);
            Assert.False(Directory.Exists(left));
            Assert.False(KeyExists(Registry.CurrentUser, Uninstall + "\\LeftOver"));
            Assert.True(File.Exists(uninst));
            Assert.True(File.Exists(spacedUninst));
            Assert.True(KeyExists(Registry.CurrentUser, Uninstall + "\\Profile"));
            // The profile folder and its entry survive, as do both existing uninstallers.
            Assert.True(Directory.Exists(home));
        }
    }
}
