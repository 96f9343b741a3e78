/*
 * Tests that build the program's windows and controls directly, read their private fields through
 * reflection, and check what those fields hold after construction or after one of the form's jobs
 * has run. Several tests change the machine for real: they read /proc/meminfo, start sleep
 * processes, write temp files, add HKCU Run values and startup-folder files, and write a crash log
 * beside the test binary. The tests share no state with one another, but their results depend on
 * that environment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace PureCleaner.Tests
{
    /// <summary>The windows' jobs that run without a MessageBox, under Xvfb (tests/run.sh).</summary>
    public class UiTests
    {
        /// <summary>
        /// Looks up an instance field by exact name on the object's runtime type, public or not. A
        /// renamed field makes GetField return null, so GetValue then throws; a wrong T makes the
        /// cast throw. Private fields declared on a base class are not found this way.
        /// </summary>
        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void MainWindowShowsThisMachinesMemory()
        {
            // Takes the kB figure from the MemTotal line: "MemTotal:   16318012 kB" splits into
            // three parts, and index 1 is "16318012". Multiplying by 1024 turns it into bytes for
            // Cleaner.Fmt.
            long totalKb = 0;
            foreach (string line in File.ReadAllLines("/proc/meminfo"))
                if (line.StartsWith("MemTotal:")) totalKb = long.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
            using (MainForm f = new MainForm())
            {
                GaugeControl mem = Field<GaugeControl>(f, "gMem");
                Assert.InRange(mem.Value, 0.1, 100);
                Assert.EndsWith(" / " + Cleaner.Fmt(totalKb * 1024), mem.CenterSub1);
                Assert.StartsWith("可用 ", mem.CenterSub2);
                // A freshly built main window is expected to start with seventeen categories
                // checked.
                Assert.Equal(17, Field<CategoryListPanel>(f, "catPanel").CheckedIndices().Length);
            }
        }

        [Fact]
        public void ProcessMonitorListsTheTopSevenAndSamplesTheCpu()
        {
            using (ProcessMonitorControl pm = new ProcessMonitorControl())
            {
                // Two refreshes 200 ms apart give the two CPU samples that are asserted further
                // down.
                pm.RefreshData();
                System.Threading.Thread.Sleep(200);
                pm.RefreshData();
                IList rows = Field<IList>(pm, "rows");
                Assert.InRange(rows.Count, 1, 7);
                // Starting at long.MaxValue lets the first row pass, so the loop proves the rows
                // are sorted by Mem from largest to smallest.
                long prev = long.MaxValue;
                int self = Process.GetCurrentProcess().Id;
                foreach (object r in rows)
                {
                    long m = Field<long>(r, "Mem");
                    Assert.True(m <= prev);
                    prev = m;
                    // This test process's own row must never be offered for killing.
                    if (Field<int>(r, "Pid") == self) Assert.False(Field<bool>(r, "Killable"));
                }
                Assert.Equal(2, Field<List<double>>(pm, "cpuSamples").Count);
                Assert.InRange(Field<double>(pm, "currentCpu"), 0, 100);
            }
        }

        [Fact]
        public void MemoryCleanEndsTheCheckedProcessesOnly()
        {
            // Three sleeps are started, and only a and b get checked; c is the control that must
            // survive.
            Process a = Process.Start("sleep", "600"), b = Process.Start("sleep", "600"), c = Process.Start("sleep", "600");
            try
            {
                // The pause gives the new processes time to exist before the form lists them.
                System.Threading.Thread.Sleep(300);
                using (MemoryCleanForm f = new MemoryCleanForm())
                {
                    ListView list = Field<ListView>(f, "list");
                    f.Show();
                    int failed; long freed;
                    // Nothing is checked yet, so ending must report zero processes and zero freed
                    // bytes.
                    Assert.Equal(0, f.EndChecked(out failed, out freed));
                    Assert.Equal(0, freed);
                    foreach (ListViewItem item in list.Items)
                    {
                        int pid = int.Parse(item.SubItems[1].Text);
                        // This program's own row is locked: a check does not take.
                        if (pid == a.Id || pid == b.Id || pid == Process.GetCurrentProcess().Id) item.Checked = true;
                        // Rows the user may end, such as a's, are drawn in Ui.Green.
                        if (pid == a.Id) Assert.Equal(Ui.Green, item.ForeColor);
                    }
                    // Three checks were attempted, but only two count because the self row refuses
                    // its check.
                    Assert.Equal(2, list.CheckedItems.Count);

                    // The return value is the number of processes ended; the freed total must
                    // match the form's FreedBytes.
                    Assert.Equal(2, f.EndChecked(out failed, out freed));
                    Assert.Equal(0, failed);
                    Assert.True(freed > 0);
                    Assert.Equal(freed, f.FreedBytes);
                    Assert.True(a.HasExited && b.HasExited);
                    Assert.False(c.HasExited);
                }
            }
            finally
            {
                // Every sleep is killed here whatever happened above; exceptions from processes
                // that have already exited are swallowed.
                foreach (Process p in new[] { a, b, c }) { try { p.Kill(); } catch { } }
            }
        }

        [Fact]
        public void CleanWorkerCountsOnlyThisClean()
        {
            using (MainForm f = new MainForm())
            {
                List<CleanCategory> cats = Field<List<CleanCategory>>(f, "categories");
                // The category is found by its display name; if the name is missing, idx is -1 and
                // cats[idx] throws.
                int idx = cats.FindIndex(c => c.Name == "用户临时文件 (Temp)");
                CleanCategory temp = cats[idx];
                // This first scan-and-clean leaves Deleted above zero, so the later asserts show
                // that the worker counts only its own run.
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "old"));
                File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "old", "a.tmp"), new byte[5000]);
                Cleaner.ScanCategory(temp);
                foreach (string file in temp.Files.ToArray()) Cleaner.CleanFile(file, temp);  // an earlier clean
                Assert.True(temp.Deleted > 0);

                File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "b.tmp"), new byte[1000]);
                // The rescan makes Files and Size describe the temp folder as it now stands, after
                // the earlier files were removed.
                Cleaner.ScanCategory(temp);
                // The worker's argument is an array of category indices, and its Result is an
                // object array whose element 1 is the bytes freed.
                var args = new System.ComponentModel.DoWorkEventArgs(new[] { idx });
                // The handler runs synchronously on the test thread, with a new BackgroundWorker
                // standing in as the sender.
                typeof(MainForm).GetMethod("CleanWorker_DoWork", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(f, new object[] { new System.ComponentModel.BackgroundWorker(), args });
                Assert.Equal(temp.Files.Count, temp.Deleted);
                Assert.Equal(temp.Size, temp.DeletedSize);
                Assert.Equal(temp.Size, (long)((object[])args.Result)[1]);
            }
        }

        [Fact]
        public void MailButtonIsNotCoveredByTheMachineCode()
        {
            using (AuthForm f = new AuthForm())
            {
                // The buttons sit in the same parent as the machine-code box. GetChildAtPoint
                // returns the topmost child at a point 2 px inside each button's left edge, at
                // mid-height, so any sibling overlapping that spot fails the test.
                Control box = Field<TextBox>(f, "machineEdit").Parent;
                foreach (Control b in box.Controls)
                    if (b is Button) Assert.Same(b, box.GetChildAtPoint(new System.Drawing.Point(b.Left + 2, b.Top + b.Height / 2)));
            }
        }

        [Fact]
        public void SetCheckedLeavesExactlyTheListedCategoriesChecked()
        {
            using (CategoryListPanel panel = new CategoryListPanel())
            using (ToolTip tip = new ToolTip())
            {
                panel.SetBounds(596, 116, 340, 274);
                foreach (CleanCategory c in Cleaner.BuildCategories()) panel.AddItem(c.Name, c.Tip, tip);
                panel.CreateActionButton();

                // With seventeen categories the valid indices are 0 to 16.
                panel.SetChecked(new[] { 0, 2 });
                Assert.Equal(new[] { 0, 2 }, panel.CheckedIndices());
                // Passing null leaves the current checks unchanged.
                panel.SetChecked(null);
                Assert.Equal(new[] { 0, 2 }, panel.CheckedIndices());
                // Indices 17 and -1 are out of range and ignored, so only 16 ends up checked.
                panel.SetChecked(new[] { 16, 17, -1 });
                Assert.Equal(new[] { 16 }, panel.CheckedIndices());
            }
        }

        [Fact]
        public void StartupManagerListsRunValuesAndStartupFiles()
        {
            const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(run))
            {
                k.SetValue("Tray", "/bin/true");
                // The "XG_OFF_" prefix marks a disabled Run value, and the listing strips it,
                // giving "Updater" with Disabled true.
                k.SetValue("XG_OFF_Updater", "/bin/false");
            }
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "notes.lnk"), "");
            // The ".xgdisabled" suffix likewise marks a disabled startup file, which is listed as
            // "chat.lnk".
            File.WriteAllText(Path.Combine(folder, "chat.lnk.xgdisabled"), "");
            using (StartupForm f = new StartupForm())
            {
                var seen = new List<string>();
                // Each item becomes "Source:Name:Disabled", where the bool prints as True or
                // False.
                foreach (StartupItem it in Field<List<StartupItem>>(f, "items")) seen.Add(it.Source + ":" + it.Name + ":" + it.Disabled);
                Assert.Contains("HKCU-Run:Tray:False", seen);
                Assert.Contains("HKCU-Run:Updater:True", seen);
                Assert.Contains("启动文件夹:notes.lnk:False", seen);
                Assert.Contains("启动文件夹:chat.lnk:True", seen);
            }
        }

        [Fact]
        public void CrashLogIsAppendedBesideTheExe()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt");
            // An old log is removed so the text read below comes only from the two calls made
            // here.
            if (File.Exists(log)) File.Delete(log);
            // LogCrash is private and static on Program, so it is looked up by name.
            MethodInfo logCrash = typeof(MainForm).Assembly.GetType("PureCleaner.Program").GetMethod("LogCrash", BindingFlags.NonPublic | BindingFlags.Static);
            logCrash.Invoke(null, new object[] { new InvalidOperationException("first") });
            logCrash.Invoke(null, new object[] { new InvalidOperationException("second") });
            string text = File.ReadAllText(log);
            Assert.Contains("异常类型：System.InvalidOperationException", text);
            // The first message appearing before the second shows that each crash is appended to
            // the log rather than overwriting it.
            Assert.True(text.IndexOf("信息：first") < text.IndexOf("信息：second"));
        }
    }
}
