/*
 * Finds and removes disk and registry clutter on Windows. BuildCategories produces a list of
 * CleanCategory records, and each one is set up for one mode: a recycle-bin query, whole-directory
 * removal, an external command, registry entries, uninstall leftovers, or files matched under root
 * folders. ScanCategory must run before CleanCategoryAtomic. Scanning fills a category's Files,
 * Size and Count, and cleaning reads Files and writes the Deleted, DeletedSize, Skipped and NoPerm
 * counters. Registry and residue modes store pipe-separated entries in Files instead of paths, and
 * their Clean methods split those entries again. Errors are caught per item, and during cleaning
 * they show up only in the counters.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PureCleaner {
    /// <summary>
    /// One cleanup target. Its mode flags and Roots are set when the list is built, and the other
    /// fields hold the results of the last scan and clean. BuildCategories sets at most one mode
    /// flag per category. ScanCategory and CleanCategoryAtomic test the flags in the same order,
    /// recycle bin first and plain file roots last.
    /// </summary>
    internal class CleanCategory {
        internal string Name;
        internal string Tip;
        /// <summary>
        /// Checked before cleaning only in whole-directory and command modes, where a run without
        /// elevation records one NoPerm and does nothing. Other modes attempt the work and count
        /// access failures per item.
        /// </summary>
        internal bool NeedAdmin;
        internal bool IsRecycleBin;
        /// <summary>
        /// After the files are deleted, each root that is left empty is removed too. A root that
        /// still has contents stays, because the non-recursive delete fails on it.
        /// </summary>
        internal bool DeleteEmptyRoots;
        /// <summary>
        /// Each existing root is deleted recursively as one unit. Scanning counts one item per
        /// existing root instead of listing its files.
        /// </summary>
        internal bool DeleteWholeDir;
        /// <summary>
        /// Split at the first space into program and arguments. Count is set to 1 and Size stays 0,
        /// so a successful run reports one item and zero bytes.
        /// </summary>
        internal string CmdLine;
        internal bool RegistryClean;
        internal bool UninstallResidue;
        /// <summary>
        /// Folders to search. A root that does not exist is skipped at scan time.
        /// </summary>
        internal List<string> Roots = new List<string>();
        /// <summary>
        /// File-name search patterns applied in each visited folder. Null takes every file.
        /// </summary>
        internal string[] Patterns;
        /// <summary>
        /// When false, only the top level of each root is searched.
        /// </summary>
        internal bool Recurse = true;
        /// <summary>
        /// Holds full file paths in file mode, but pipe-separated entries in registry and residue
        /// modes.
        /// </summary>
        internal List<string> Files = new List<string>();
        /// <summary>
        /// Bytes found by the last scan. Count is the number of items found, which in file mode
        /// includes only files whose length could be read.
        /// </summary>
        internal long Size;
        internal int Count;
        /// <summary>
        /// Items that could not be removed for reasons other than access denial, including files
        /// still present after deletion.
        /// </summary>
        internal int Skipped;
        internal int Deleted;
        /// <summary>
        /// Sum of sizes measured just before each successful deletion.
        /// </summary>
        internal long DeletedSize;
        /// <summary>
        /// Failures from UnauthorizedAccessException, or from missing elevation in modes that check
        /// NeedAdmin.
        /// </summary>
        internal int NoPerm;
    }

    internal static class Cleaner {
        /// <summary>
        /// Receives a running item count every 500 items during scanning. Walk passes the size of
        /// the shared file list, while DirSizeEstimate passes a counter that restarts at each call.
        /// If left null, no progress is reported.
        /// </summary>
        internal static Action<long> ScanProgressCallback;

        /// <summary>
        /// Returns true only when the current token is in the built-in Administrators role. Under
        /// UAC, an unelevated process reports false even for an admin account, and any failure
        /// reading the identity also gives false.
        /// </summary>
        internal static bool IsAdmin() {
            try {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent()) {
                    WindowsPrincipal wp = new WindowsPrincipal(id);
                    return wp.IsInRole(WindowsBuiltInRole.Administrator);
                }
            } catch { return false; }
        }

        /// <summary>
        /// Builds the category list from the user's profile folders, the machine-wide data folder
        /// and the Windows directory. Browser-cache and error-report roots are added only if they
        /// exist at build time. The other categories keep their roots and leave missing ones for
        /// the scan to skip. Each call returns new objects with empty results.
        /// </summary>
        internal static List<CleanCategory> BuildCategories() {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string prog = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (windir.Length == 0) windir = Environment.GetEnvironmentVariable("windir") ?? "";  // Windows 也把该目录放在 %windir%
            var list = new List<CleanCategory>();

            list.Add(new CleanCategory {
                Name = "用户临时文件 (Temp)",
                Tip = "删除当前用户 %TEMP% 目录下的临时文件。正在被程序使用的文件会被自动跳过。",
                Roots = new List<string> { Path.GetTempPath() }
            });
            list.Add(new CleanCategory {
                Name = "系统临时文件 (Windows\\Temp)",
                Tip = "删除 C:\\Windows\\Temp 下的临时文件，需要管理员权限。",
                NeedAdmin = true,
                Roots = new List<string> { Path.Combine(windir, "Temp") }
            });
            list.Add(new CleanCategory {
                Name = "回收站",
                Tip = "清空回收站。请确认回收站里没有您还想找回的文件。",
                IsRecycleBin = true
            });
            list.Add(new CleanCategory {
                Name = "Windows 更新缓存",
                Tip = "删除 C:\\Windows\\SoftwareDistribution\\Download 下的更新安装包缓存，需要管理员权限。不影响已安装的更新。",
                NeedAdmin = true, DeleteEmptyRoots = true,
                Roots = new List<string> { Path.Combine(windir, "SoftwareDistribution", "Download") }
            });
            list.Add(new CleanCategory {
                Name = "传递优化缓存 (Delivery Optimization)",
                Tip = "删除 Windows 更新 P2P 分发缓存，需要管理员权限。",
                NeedAdmin = true, DeleteEmptyRoots = true,
                Roots = new List<string> { Path.Combine(windir, "SoftwareDistribution", "DeliveryOptimization") }
            });
            // Non-recursive with patterns, so only the cache database files directly in this
            // folder match, and other files there are left alone.
            list.Add(new CleanCategory {
                Name = "缩略图 / 图标缓存",
                Tip = "删除资源管理器的缩略图与图标缓存数据库，下次打开文件夹会自动重新生成。",
                Recurse = false, Patterns = new[] { "thumbcache_*.db", "iconcache_*.db" },
                Roots = new List<string> { Path.Combine(local, "Microsoft", "Windows", "Explorer") }
            });

            // 浏览器缓存：只删缓存目录中的缓存文件，不碰个人数据
            var bcRoots = new List<string>();
            AddIfExists(bcRoots, Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache"));
            AddIfExists(bcRoots, Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Code Cache"));
            AddIfExists(bcRoots, Path.Combine(local, "Google", "Chrome", "User Data", "Default", "GPUCache"));
            AddIfExists(bcRoots, Path.Combine(local, "Google", "Chrome", "User Data", "Default", "GrShaderCache"));
            AddIfExists(bcRoots, Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cache"));
            AddIfExists(bcRoots, Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Code Cache"));
            AddIfExists(bcRoots, Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "GPUCache"));
            AddIfExists(bcRoots, Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "GrShaderCache"));
            AddIfExists(bcRoots, Path.Combine(local, "Microsoft", "Windows", "INetCache"));
            // Each profile folder may have its own cache2 folder, and each one found is added. An
            // error while listing profiles adds none of them.
            string ffRoot = Path.Combine(roaming, "Mozilla", "Firefox", "Profiles");
            if (Directory.Exists(ffRoot)) {
                try { foreach (string prof in Directory.GetDirectories(ffRoot)) {
                    string cache = Path.Combine(prof, "cache2");
                    if (Directory.Exists(cache)) bcRoots.Add(cache);
                } } catch { }
            }
            // DeleteEmptyRoots lets the emptied cache folders themselves be removed once their
            // files are gone.
            list.Add(new CleanCategory {
                Name = "浏览器缓存 (Chrome/Edge/Firefox/IE)",
                Tip = "只删除浏览器的页面缓存文件，不删除书签、密码、历史记录等个人数据。建议先退出浏览器再清理。",
                DeleteEmptyRoots = true, Roots = bcRoots
            });

            list.Add(new CleanCategory {
                Name = "崩溃转储文件 (CrashDumps)",
                Tip = "删除 %LOCALAPPDATA%\\CrashDumps 下的 .dmp 崩溃转储（程序崩溃时的内存快照，一般无用）。",
                Recurse = false, Patterns = new[] { "*.dmp" },
                Roots = new List<string> { Path.Combine(local, "CrashDumps") }
            });
            var werRoots = new List<string>();
            AddIfExists(werRoots, Path.Combine(prog, "Microsoft", "Windows", "WER", "ReportQueue"));
            AddIfExists(werRoots, Path.Combine(prog, "Microsoft", "Windows", "WER", "ReportArchive"));
            list.Add(new CleanCategory {
                Name = "Windows 错误报告存档 (WER)",
                Tip = "删除系统错误报告队列与存档，需要管理员权限。不涉及个人文档。",
                NeedAdmin = true,
                Roots = werRoots
            });
            list.Add(new CleanCategory {
                Name = "预读取缓存 (Prefetch)",
                Tip = "删除 C:\\Windows\\Prefetch 下的预读取文件（*.pf）。下次开机系统会自动重建，不影响功能。需要管理员权限。",
                NeedAdmin = true, Recurse = false, Patterns = new[] { "*.pf" },
                Roots = new List<string> { Path.Combine(windir, "Prefetch") }
            });
            // The folder is taken from the root of the drive that holds the Windows directory,
            // e.g. C:\ gives C:\Windows.old, and is removed in one recursive delete.
            list.Add(new CleanCategory {
                Name = "旧系统文件 (Windows.old)",
                Tip = "删除系统升级/重置后遗留的旧系统文件（C:\\Windows.old），可释放数 GB~数十 GB。需要管理员权限。删除后无法回滚到旧系统。",
                NeedAdmin = true, DeleteWholeDir = true,
                Roots = new List<string> { Path.Combine(Path.GetPathRoot(windir), "Windows.old") }
            });
            list.Add(new CleanCategory {
                Name = "系统迷你转储 (Minidump)",
                Tip = "删除 C:\\Windows\\Minidump 下的系统崩溃小转储文件（*.dmp），需要管理员权限。",
                NeedAdmin = true, Recurse = false, Patterns = new[] { "*.dmp" },
                Roots = new List<string> { Path.Combine(windir, "Minidump") }
            });
            // No NeedAdmin flag is set, so cleaning goes file by file and access failures are
            // counted per file.
            list.Add(new CleanCategory {
                Name = "Office 安装缓存 (MSOCache)",
                Tip = "删除 Office 安装源缓存 C:\\MSOCache（约几百 MB~数 GB）。不影响 Office 使用，仅修复/重装时需重新下载安装源。",
                Roots = new List<string> { Path.Combine(Path.GetPathRoot(windir), "MSOCache") }
            });
            // Runs an external command instead of deleting files, and success is judged only by
            // exit code 0.
            list.Add(new CleanCategory {
                Name = "Windows 组件库冗余 (WinSxS)",
                Tip = "执行系统 DISM 组件清理（/StartComponentCleanup），压缩 WinSxS 组件库冗余，可释放数 GB。需要管理员权限，耗时数分钟。",
                NeedAdmin = true, CmdLine = "DISM.exe /Online /Cleanup-Image /StartComponentCleanup"
            });
            // The drive letter without its trailing backslash, e.g. C:\ becomes C:, as needed by
            // the /for= argument.
            string drive = Path.GetPathRoot(windir).TrimEnd('\\');
            list.Add(new CleanCategory {
                Name = "旧系统还原点",
                Tip = "删除最旧的 1 个系统还原点（vssadmin delete shadows /oldest），保留最新还原点。需要管理员权限。",
                NeedAdmin = true, CmdLine = "vssadmin.exe delete shadows /for=" + drive + " /oldest /quiet"
            });
            // Registry mode reports entries, not bytes, so Size is 0 for this category.
            list.Add(new CleanCategory {
                Name = "注册表无效项",
                Tip = "清理无效的卸载信息、App Paths、失效启动项等注册表残留（白名单规则：仅删除指向不存在程序的项）。可提升卸载体验、减少无效项。",
                RegistryClean = true
            });
            // Residue mode lists install folders whose uninstaller is gone, with sizes estimated
            // by DirSizeEstimate.
            list.Add(new CleanCategory {
                Name = "软件卸载残留",
                Tip = "清理已卸载软件的残留目录（卸载信息已失效且目录无程序占用）。仅删除确认已卸载软件的残留，不影响正常软件。",
                UninstallResidue = true
            });
            return list;
        }

        /// <summary>
        /// Adds the path only if the directory exists at this moment.
        /// </summary>
        static void AddIfExists(List<string> roots, string path) {
            if (Directory.Exists(path)) roots.Add(path);
        }

        /// <summary>
        /// Appends matching files from dir and, when recurse is set, from every subfolder,
        /// depth-first. Subfolders are listed first, so an unreadable folder adds neither its files
        /// nor its subtree, while a failing pattern drops only that pattern's matches. The progress
        /// check runs once per folder, so it fires only when the running total after a folder is
        /// exactly a multiple of 500.
        /// </summary>
        internal static void Walk(string dir, List<string> files, string[] patterns, bool recurse) {
            try {
                var subdirs = Directory.GetDirectories(dir);
                if (patterns == null) {
                    files.AddRange(Directory.GetFiles(dir));
                } else {
                    foreach (string pat in patterns) {
                        try { files.AddRange(Directory.GetFiles(dir, pat)); } catch { }
                    }
                }
                if (ScanProgressCallback != null && files.Count > 0 && files.Count % 500 == 0)
                    ScanProgressCallback(files.Count);
                if (recurse) {
                    foreach (string sd in subdirs) Walk(sd, files, patterns, true);
                }
            } catch { }
        }

        /// <summary>
        /// Resets only the scan fields. The clean counters are reset separately, in
        /// CleanCategoryAtomic and, for file lists, in MainForm's clean worker.
        /// </summary>
        internal static void ScanCategory(CleanCategory c) {
            // These must be cleared because Files is appended to, and Size and Count are added up.
            c.Files.Clear(); c.Size = 0; c.Count = 0; c.Skipped = 0;

            // A single shell query gives the total bytes and item count across all drives. A
            // nonzero HRESULT leaves both at 0.
            if (c.IsRecycleBin) {
                Native.SHQUERYRBINFO info = new Native.SHQUERYRBINFO();
                // cbSize must hold the struct size before the call.
                info.cbSize = Marshal.SizeOf(typeof(Native.SHQUERYRBINFO));
                int hr = Native.SHQueryRecycleBin(null, ref info);
                if (hr == 0) { c.Size = info.i64Size; c.Count = (int)info.i64NumItems; }
                return;
            }
            // Counts each existing root as one item and sizes it with DirSizeEstimate. That method
            // looks only two levels deep, so Size can be well below the real total.
            if (c.DeleteWholeDir) {
                foreach (string root in c.Roots) {
                    if (Directory.Exists(root)) {
                        c.Count++;
                        try { c.Size += DirSizeEstimate(root); } catch { }
                    }
                }
                return;
            }
            // Command mode has nothing to measure beforehand, so it reports one item of 0 bytes.
            if (c.CmdLine != null) {
                c.Count = 1;
                return;
            }
            if (c.RegistryClean) { ScanRegistryInvalid(c); return; }
            if (c.UninstallResidue) { ScanUninstallResidue(c); return; }

            // Walks every existing root, then adds up the lengths. A file that vanishes or can't
            // be read between the walk and the sizing stays in Files but is left out of Count and
            // Size.
            foreach (string root in c.Roots) {
                if (Directory.Exists(root)) Walk(root, c.Files, c.Patterns, c.Recurse);
            }
            foreach (string p in c.Files) {
                try { c.Size += new FileInfo(p).Length; c.Count++; } catch { }
            }
        }

        /// <summary>
        /// Adds up file sizes in dir and its immediate subfolders only, so deeper files are not
        /// counted. E.g. dir\a.txt (10 bytes), dir\s\b.txt (20) and dir\s\t\c.txt (30) give 30.
        /// Unreadable files or folders add nothing.
        /// </summary>
        internal static long DirSizeEstimate(string dir) {
            long size = 0L;
            long scanned = 0L;
            Action reportProgress = () => { if (ScanProgressCallback != null) { scanned++; if (scanned % 500 == 0) ScanProgressCallback(scanned); } };
            try {
                foreach (string f in Directory.GetFiles(dir)) {
                    try { size += new FileInfo(f).Length; } catch { }
                    reportProgress();
                }
            } catch { }
            try {
                foreach (string sub in Directory.GetDirectories(dir)) {
                    try {
                        foreach (string f in Directory.GetFiles(sub)) {
                            try { size += new FileInfo(f).Length; } catch { }
                            reportProgress();
                        }
                    } catch { }
                }
            } catch { }
            return size;
        }

        /// <summary>
        /// Collects invalid uninstall entries, App Paths and Run values into Files, replacing
        /// earlier results. Count is the number of entries, and Size is 0 because registry entries
        /// have no byte size.
        /// </summary>
        internal static void ScanRegistryInvalid(CleanCategory c) {
            c.Files.Clear();
            ScanInvalidUninstallKeys(c, Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            ScanInvalidUninstallKeys(c, Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            ScanInvalidUninstallKeys(c, Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            ScanInvalidAppPaths(c, Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths");
            ScanInvalidAppPaths(c, Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\App Paths");
            ScanInvalidRunValues(c, Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
            ScanInvalidRunValues(c, Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");
            c.Count = c.Files.Count;
            c.Size = 0;
        }

        /// <summary>
        /// Flags an uninstall entry when the path it points to exists as neither a file nor a
        /// folder. Entries that mention msiexec in DisplayIcon or UninstallString are never
        /// flagged. An entry with no InstallLocation, DisplayIcon or UninstallString is kept,
        /// because check stays null. The entry is stored as hive|subkey path|display name, and the
        /// key name is used when DisplayName is missing.
        /// </summary>
        static void ScanInvalidUninstallKeys(CleanCategory c, RegistryKey root, string sub) {
            try {
                using (RegistryKey key = root.OpenSubKey(sub)) {
                    if (key == null) return;
                    foreach (string name in key.GetSubKeyNames()) {
                        try {
                            using (RegistryKey sk = key.OpenSubKey(name)) {
                                if (sk == null) continue;
                                string icon = (string)sk.GetValue("DisplayIcon");
                                string us = (string)sk.GetValue("UninstallString");
                                if (!string.IsNullOrEmpty(icon) && icon.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                if (!string.IsNullOrEmpty(us) && us.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                // DisplayIcon may end in an icon index such as ",0".
                                int comma = icon == null ? -1 : icon.LastIndexOf(','); int iconIndex;
                                // E.g. C:\App\app.exe,0 becomes C:\App\app.exe. A comma at
                                // position 0, or a suffix that isn't a number, leaves the value
                                // unchanged.
                                if (comma > 0 && int.TryParse(icon.Substring(comma + 1), out iconIndex)) icon = icon.Substring(0, comma);
                                string check = null;
                                string loc = (string)sk.GetValue("InstallLocation");
                                // Only one value is tested, in this order: InstallLocation as it
                                // stands, then the path taken from the icon, then the path taken
                                // from the uninstall string.
                                if (!string.IsNullOrEmpty(loc)) check = loc;
                                else if (!string.IsNullOrEmpty(icon)) check = ExtractExePath(icon);
                                else if (!string.IsNullOrEmpty(us)) check = ExtractExePath(us);
                                if (check != null && !File.Exists(check) && !Directory.Exists(check)) {
                                    string display = (string)sk.GetValue("DisplayName") ?? name;
                                    // The hive is decided by comparing references with the
                                    // LocalMachine root, and any other root is recorded as HKCU.
                                    string hive = root == Registry.LocalMachine ? "HKLM" : "HKCU";
                                    c.Files.Add(hive + "|" + sub + "\\" + name + "|" + display);
                                }
                            }
                        } catch { }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Flags an App Paths subkey when its default value, after path extraction, names a file
        /// that does not exist. Values that mention msiexec are skipped, and a null extraction
        /// flags nothing. The subkey name doubles as the display text.
        /// </summary>
        static void ScanInvalidAppPaths(CleanCategory c, RegistryKey root, string sub) {
            try {
                using (RegistryKey key = root.OpenSubKey(sub)) {
                    if (key == null) return;
                    foreach (string name in key.GetSubKeyNames()) {
                        try {
                            using (RegistryKey sk = key.OpenSubKey(name)) {
                                if (sk == null) continue;
                                string val = (string)sk.GetValue(null);
                                if (val != null && val.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) < 0) {
                                    string path = ExtractExePath(val);
                                    if (path != null && !File.Exists(path)) {
                                        string hive = root == Registry.LocalMachine ? "HKLM" : "HKCU";
                                        c.Files.Add(hive + "|" + sub + "\\" + name + "|" + name);
                                    }
                                }
                            }
                        } catch { }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Flags a startup value whose extracted path is missing. It skips non-string values, names
        /// containing XG_OFF_, and paths containing \Windows\. Each entry is stored as
        /// hive|RUNVAL|key path|value name|value name, and CleanRegistryInvalid recognises it by
        /// the second field.
        /// </summary>
        static void ScanInvalidRunValues(CleanCategory c, RegistryKey root, string sub) {
            try {
                using (RegistryKey key = root.OpenSubKey(sub)) {
                    if (key == null) return;
                    foreach (string vname in key.GetValueNames()) {
                        try {
                            string val = key.GetValue(vname) as string;
                            if (val == null) continue;
                            if (vname.IndexOf("XG_OFF_", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            string path = ExtractExePath(val);
                            if (path != null && path.IndexOf("\\Windows\\", StringComparison.OrdinalIgnoreCase) < 0
                                && !File.Exists(path)) {
                                string hive = root == Registry.LocalMachine ? "HKLM" : "HKCU";
                                c.Files.Add(hive + "|RUNVAL|" + sub + "|" + vname + "|" + vname);
                            }
                        } catch { }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Replaces Files and Size with leftover install folders from the three uninstall
        /// locations. Count is the number of folders found.
        /// </summary>
        internal static void ScanUninstallResidue(CleanCategory c) {
            c.Files.Clear(); c.Size = 0;
            ScanResidueDir(c, Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            ScanResidueDir(c, Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            ScanResidueDir(c, Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            c.Count = c.Files.Count;
        }

        /// <summary>
        /// An entry counts as residue only when five conditions hold: it has an InstallLocation,
        /// its uninstall string does not mention msiexec, the extracted uninstaller is missing, the
        /// location still exists, and IsRemovableInstallDir accepts it. It is stored as
        /// RESIDUE|location|key name|hive|key path, and its estimated folder size is added to Size.
        /// </summary>
        static void ScanResidueDir(CleanCategory c, RegistryKey root, string sub) {
            try {
                using (RegistryKey key = root.OpenSubKey(sub)) {
                    if (key == null) return;
                    foreach (string name in key.GetSubKeyNames()) {
                        try {
                            using (RegistryKey sk = key.OpenSubKey(name)) {
                                if (sk == null) continue;
                                string loc = (string)sk.GetValue("InstallLocation");
                                string uns = (string)sk.GetValue("UninstallString") ?? "";
                                if (string.IsNullOrEmpty(loc) || uns.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                string exePath = ExtractExePath(uns);
                                if (!string.IsNullOrEmpty(exePath) && !File.Exists(exePath) && Directory.Exists(loc)
                                    && IsRemovableInstallDir(loc)) {
                                    long sz = 0;
                                    try { sz = DirSizeEstimate(loc); } catch { }
                                    string hive = root == Registry.LocalMachine ? "HKLM" : "HKCU";
                                    c.Files.Add("RESIDUE|" + loc + "|" + name + "|" + hive + "|" + sub + "\\" + name);
                                    c.Size += sz;
                                }
                            }
                        } catch { }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Refuses drive roots, anything inside the Windows directory, and any folder that is or
        /// contains a special folder. E.g. C:\Program Files is refused because it equals the
        /// Program Files special folder, while C:\Program Files\App passes unless a special folder
        /// lies inside it. An invalid path gives false.
        /// </summary>
        static bool IsRemovableInstallDir(string loc) {
            string full;
            try { full = Path.GetFullPath(loc).TrimEnd('\\'); } catch { return false; }
            string root = Path.GetPathRoot(full);
            // C:\ trims to C:, which is as long as its trimmed root, so a bare drive is refused.
            if (string.IsNullOrEmpty(root) || full.Length <= root.TrimEnd('\\').Length) return false;
            if (IsSameOrUnder(full, Environment.GetFolderPath(Environment.SpecialFolder.Windows))) return false;
            // The arguments are reversed from the Windows check. Here each special folder is
            // tested for lying under the candidate, so removing the candidate cannot remove a
            // special folder along with it. GetFolderPath returns empty for folders that don't
            // exist, and IsSameOrUnder treats empty as no match.
            foreach (Environment.SpecialFolder sf in Enum.GetValues(typeof(Environment.SpecialFolder))) {
                string p = Environment.GetFolderPath(sf);
                if (IsSameOrUnder(p, full)) return false;
            }
            return true;
        }

        /// <summary>
        /// Case-insensitive test that path equals dir or lies below it, after both are normalised.
        /// The added backslash stops prefix matches such as C:\FooBar against C:\Foo. Empty or
        /// invalid paths give false.
        /// </summary>
        static bool IsSameOrUnder(string path, string dir) {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dir)) return false;
            try {
                path = Path.GetFullPath(path).TrimEnd('\\');
                dir = Path.GetFullPath(dir).TrimEnd('\\');
            } catch { return false; }
            return path.Equals(dir, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the quoted part. Unquoted, it takes the first part ending at a space or at the end
        /// that names an existing file, such as C:\Program Files\x.exe in "C:\Program Files\x.exe
        /// /S", else everything before the first space. An unquoted result that is not a rooted
        /// path, such as a bare name or text after an unclosed quote, gives null.
        /// </summary>
        internal static string ExtractExePath(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            s = s.Trim();
            if (s.StartsWith("\"")) {
                int e = s.IndexOf('"', 1);
                if (e > 0) return s.Substring(1, e - 1);
            }
            int sp = s.IndexOf(' ');
            // E.g. for C:\a b\x.exe /S with that exe present: the space after C:\a is tried first
            // and fails, then C:\a b\x.exe exists and is returned.
            for (int i = sp; i > 0; i = s.IndexOf(' ', i + 1))
                if (File.Exists(s.Substring(0, i))) return s.Substring(0, i);
            // If no prefix matched, the whole string is kept when it is itself an existing file,
            // otherwise the text before the first space. With no space at all, the whole string is
            // kept.
            string p = sp > 0 && !File.Exists(s) ? s.Substring(0, sp) : s;
            // Windows finds a bare name through its search path, which is not checked here.
            return Path.IsPathRooted(p) ? p : null;
        }

        /// <summary>
        /// Deletes each listed registry item and tells the two formats apart by the RUNVAL marker
        /// in the second field. Run values are removed from their key opened for writing, and other
        /// items delete the whole subkey tree at the stored path. A missing subkey or value still
        /// counts as deleted, while a missing Run key counts nothing, and entries with fewer than
        /// three fields are passed over.
        /// </summary>
        internal static void CleanRegistryInvalid(CleanCategory c) {
            foreach (string item in c.Files) {
                try {
                    string[] parts = item.Split('|');
                    if (parts.Length < 3) continue;
                    RegistryKey root = parts[0] == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
                    if (parts[1] == "RUNVAL" && parts.Length >= 5) {
                        using (RegistryKey key = root.OpenSubKey(parts[2], true)) {
                            if (key != null) { key.DeleteValue(parts[3], false); c.Deleted++; }
                        }
                    } else {
                        root.DeleteSubKeyTree(parts[1], false);
                        c.Deleted++;
                    }
                } catch (UnauthorizedAccessException) { c.NoPerm++; }
                catch { c.Skipped++; }
            }
        }

        /// <summary>
        /// For each residue entry, it re-checks the folder with IsRemovableInstallDir, deletes the
        /// folder recursively, and only then removes the uninstall key. A folder that fails or
        /// survives deletion keeps its key, and a folder already gone still has its key removed.
        /// Deleted goes up once for the folder and once for the key, so a full removal adds 2.
        /// </summary>
        internal static void CleanUninstallResidue(CleanCategory c) {
            foreach (string item in c.Files) {
                try {
                    string[] parts = item.Split('|');
                    if (parts.Length < 5) continue;
                    string loc = parts[1];
                    if (!IsRemovableInstallDir(loc)) { c.Skipped++; continue; }
                    if (Directory.Exists(loc)) {
                        long sz = 0;
                        try { sz = DirSizeEstimate(loc); } catch { }
                        try {
                            Directory.Delete(loc, true);
                            // A folder still present after the delete is counted as skipped, and
                            // its key is kept.
                            if (Directory.Exists(loc)) { c.Skipped++; continue; }
                            c.Deleted++; c.DeletedSize += sz;
                        } catch (UnauthorizedAccessException) { c.NoPerm++; continue; }
                        catch { c.Skipped++; continue; }
                    }
                    RegistryKey root = parts[3] == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
                    root.DeleteSubKeyTree(parts[4], false);
                    c.Deleted++;
                } catch (UnauthorizedAccessException) { c.NoPerm++; }
                catch { c.Skipped++; }
            }
        }

        /// <summary>
        /// Resets the clean counters, then picks the branch for the category's mode in the same
        /// order as ScanCategory. It uses Files and Size from the last scan. File mode deletes each
        /// listed path and then removes empty roots when that flag is set.
        /// </summary>
        internal static void CleanCategoryAtomic(CleanCategory c) {
            c.Skipped = 0; c.Deleted = 0; c.DeletedSize = 0; c.NoPerm = 0;
            if (c.IsRecycleBin) {
                // The bin is emptied without prompts. Any failure HRESULT is shown as one skip.
                int hr = Native.SHEmptyRecycleBin(IntPtr.Zero, null, Native.SHERB_NOCONFIRMATION | Native.SHERB_NOPROGRESSUI | Native.SHERB_NOSOUND);
                if (hr != 0) c.Skipped = 1;
                return;
            }
            if (c.DeleteWholeDir) {
                // Without elevation nothing is attempted, and a single NoPerm is recorded.
                if (c.NeedAdmin && !IsAdmin()) { c.NoPerm = 1; return; }
                foreach (string root in c.Roots) {
                    string full = FullPath(root);
                    if (Directory.Exists(full)) {
                        long sz = 0;
                        // The size is measured before deletion because it can't be read
                        // afterwards, using the same two-level estimate as the scan.
                        try { sz = DirSizeEstimate(full); } catch { }
                        try {
                            Directory.Delete(full, true);
                            if (Directory.Exists(full)) { c.Skipped++; continue; }
                            c.Deleted++; c.DeletedSize += sz;
                        } catch (UnauthorizedAccessException) { c.NoPerm++; }
                        catch { c.Skipped++; }
                    }
                }
                return;
            }
            if (c.CmdLine != null) {
                if (c.NeedAdmin && !IsAdmin()) { c.NoPerm = 1; return; }
                try {
                    // Splits into at most two parts at the first space, e.g. X.exe /a /b gives
                    // FileName X.exe and Arguments /a /b.
                    string[] parts = c.CmdLine.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    var psi = new ProcessStartInfo();
                    psi.FileName = parts[0];
                    if (parts.Length > 1) psi.Arguments = parts[1];
                    // With shell execution off, CreateNoWindow takes effect and no console window
                    // appears.
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    using (Process p = Process.Start(psi)) {
                        if (p != null) {
                            // Waits up to 600000 ms (10 minutes), and a process that times out is
                            // killed and counted as skipped. Exit code 0 counts as one deletion,
                            // and DeletedSize copies the scanned Size, which command mode leaves
                            // at 0.
                            if (!p.WaitForExit(600000)) { p.Kill(); c.Skipped++; }
                            else if (p.ExitCode == 0) { c.Deleted++; c.DeletedSize = c.Size; }
                            else c.Skipped++;
                        } else c.Skipped++;
                    }
                } catch (Win32Exception) { c.NoPerm++; }
                catch (UnauthorizedAccessException) { c.NoPerm++; }
                catch { c.Skipped++; }
                return;
            }
            if (c.RegistryClean) { CleanRegistryInvalid(c); return; }
            if (c.UninstallResidue) { CleanUninstallResidue(c); return; }
            // A file that is already missing at clean time is passed over without changing any
            // counter.
            foreach (string p in c.Files) CleanFile(p, c);
            DeleteEmptyRoots(c);
        }

        /// <summary>
        /// Deletes one file and records the outcome in the category's counters. The length is read
        /// first because it can't be read once the file is gone. If it can't be read, a successful
        /// delete adds 0 bytes.
        /// </summary>
        internal static void CleanFile(string path, CleanCategory c) {
            long len = 0;
            try { len = new FileInfo(path).Length; } catch { }
            try {
                // Long paths get the extended-length prefix from FullPath before the existence
                // check and the delete.
                string full = FullPath(path);
                if (!File.Exists(full)) return;
                File.Delete(full);
                // 以"文件是否还存在"为准判断是否真删掉（被占用会抛 IOException 而计入 Skipped）
                if (File.Exists(full)) { c.Skipped++; return; }
                c.Deleted++; c.DeletedSize += len;
            } catch (UnauthorizedAccessException) { c.NoPerm++; }
            catch { c.Skipped++; }
        }

        /// <summary>
        /// Runs only for categories with DeleteEmptyRoots set. The non-recursive delete fails on
        /// any root that still has contents, and that error is ignored, so only empty roots are
        /// removed.
        /// </summary>
        internal static void DeleteEmptyRoots(CleanCategory c) {
            if (!c.DeleteEmptyRoots) return;
            foreach (string root in c.Roots) {
                try {
                    string full = FullPath(root);
                    if (Directory.Exists(full)) Directory.Delete(full, false);
                } catch { }
            }
        }

        /// <summary>
        /// Normalises a path and, for drive-letter paths over 240 characters, adds the \\?\
        /// extended-length prefix so file APIs accept paths beyond the classic 260-character limit.
        /// UNC and shorter paths get no prefix, and an invalid path is returned unchanged.
        /// </summary>
        internal static string FullPath(string p) {
            try {
                string f = Path.GetFullPath(p);
                if (f.Length > 240 && f[1] == ':') return "\\\\?\\" + f;
                return f;
            } catch { return p; }
        }

        /// <summary>
        /// Formats a byte count in steps of 1024, up to TB. Bytes get no decimals and larger units
        /// get one, using the current culture's decimal separator. E.g. 1536 gives 1.5 KB and 500
        /// gives 500 B, and anything from 1024 TB upward stays in TB.
        /// </summary>
        internal static string Fmt(long bytes) {
            double v = bytes;
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            string s = i == 0 ? v.ToString("0") : v.ToString("0.0");
            return s + " " + u[i];
        }
    }
}
