/*
 * Parses the command line and starts the program: it either runs a headless licensing diagnostic
 * or starts the single-instance UI. The diagnostic modes (self-test, machine-code dump, simulated
 * activation) call SeriesAuth directly, write a text file next to the executable and return before
 * the mutex is taken. Otherwise a session-scoped named mutex decides whether this process runs
 * MainForm or only brings the existing window forward. Auto-clean flags are passed to MainForm
 * through its static fields before it is constructed. Exceptions that are not handled are appended
 * to crash_log.txt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PureCleaner
{
    static class Program
    {
        /// <summary>
        /// WinForms and the Clipboard calls in the dialogs require a single-threaded apartment on
        /// the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // --authselftest：离线自检授权模块，不弹窗，结果写 auth_selftest.txt
            if (args != null && args.Length > 0 && args[0] == "--authselftest")
            {
                // Errors are swallowed, so a missing output file is the only sign that the
                // self-test failed.
                try
                {
                    string r = SeriesAuth.SelfTest();
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth_selftest.txt"), r, Encoding.UTF8);
                }
                catch { }
                return;
            }
            // --machinedump：仅采集机器码并写入 machinedump.txt（不激活）
            if (args != null && args.Length > 0 && args[0] == "--machinedump")
            {
                try
                {
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machinedump.txt"),
                        "MACHINE_CODE=" + SeriesAuth.GetMachineCode(), Encoding.UTF8);
                }
                catch { }
                return;
            }
            // --authsim <CODE>：模拟激活验证（先删除授权文件，结果写 auth_sim.txt）
            if (args != null && args.Length > 0 && args[0] == "--authsim" && args.Length > 1)
            {
                try
                {
                    string code = args[1].Trim();
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("SIM-CODE-LEN=" + code.Length);
                    bool ok;
                    // Deleting the license file discards any real activation on this machine, so
                    // the simulation changes persisted state.
                    try { if (File.Exists(SeriesAuth.LicenseFile)) File.Delete(SeriesAuth.LicenseFile); } catch { }
                    string m = SeriesAuth.Activate(code, out ok);
                    sb.AppendLine("SIM-ACTIVATE=" + ok + " | " + m);
                    string machine; SeriesAuth.LicenseInfo info;
                    bool act = SeriesAuth.CheckActivated(out machine, out info);
                    sb.AppendLine("SIM-CHECK-ACTIVATED=" + act + " | machine=" + machine + " | batch=" + (info != null ? info.BatchId.ToString("X4") : "?") + " | bound=" + (info != null ? info.BoundCount.ToString() : "?"));
                    // An expiry of DateTime.MaxValue is reported as permanent instead of as a
                    // date.
                    sb.AppendLine("SIM-EXPIRE=" + (info != null ? (info.ExpireDate == DateTime.MaxValue ? "永久" : info.ExpireDate.ToString("yyyy-MM-dd")) : "?"));
                    sb.AppendLine("SIM-TRIAL-AFTER-ACTIVATE=" + SeriesAuth.GetTrialRemaining());
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth_sim.txt"), sb.ToString(), Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    // The error report has its own try, so a failure to write it cannot escape
                    // Main.
                    try { File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auth_sim.txt"), "SIM-ERROR=" + ex.ToString(), Encoding.UTF8); } catch { }
                }
                return;
            }

            // 单实例：再次启动时把已有窗口提到前台后退出
            bool createdNew;
            // The Local\ prefix scopes the mutex to the current logon session, so separate
            // sessions can each run one instance.
            Mutex mutex = new Mutex(true, @"Local\PureCleaner_SingleInstance", out createdNew);
            try
            {
                // A second instance returns without creating any UI; the finally block still
                // disposes its mutex handle.
                if (!createdNew)
                {
                    BringExistingToFront();
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // 定时计划任务静默清理入口：--autoclean --cats=1,2,3
                MainForm.AutoCleanMode = false;
                MainForm.AutoCleanCats = null;
                if (args != null)
                {
                    foreach (string a in args)
                    {
                        if (a == "--autoclean") MainForm.AutoCleanMode = true;
                        else if (a.StartsWith("--cats="))
                        {
                            // E.g. "--cats=1,x,3" yields the substring "1,x,3" and the array
                            // [1,3]; unparsable entries are dropped, and a repeated --cats flag
                            // overwrites the earlier one.
                            List<int> cs = new List<int>();
                            string[] parts = a.Substring(7).Split(new char[] { ',' });
                            foreach (string p in parts)
                            {
                                int v; if (int.TryParse(p, out v)) cs.Add(v);
                            }
                            MainForm.AutoCleanCats = cs.ToArray();
                        }
                    }
                }
                // 兜底异常：UI线程未处理异常写崩溃日志+提示，不再让软件闪退
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                Application.ThreadException += (s, e) =>
                {
                    // Exceptions on the UI thread are logged and reported, and the message loop
                    // keeps running.
                    LogCrash(e.Exception);
                    try { MessageBox.Show("程序遇到意外问题，详情已保存到程序目录 crash_log.txt。", "valmera·valmera·本地清", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                };
                // Exceptions from other threads are only logged here; the runtime still terminates
                // the process afterwards.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    Exception ex = e.ExceptionObject as Exception;
                    if (ex != null) LogCrash(ex);
                };
                Application.Run(new MainForm());
            }
            finally
            {
                if (mutex != null) mutex.Dispose();
            }
        }

        /// <summary>把已在运行的实例窗口提到前台（按窗体类名+标题匹配）。</summary>
        private static void BringExistingToFront()
        {
            try
            {
                // The main window's title is tried first, then its title in auto-clean mode,
                // then any WinForms window class as a last fallback.
                string[] names = new string[] { "晨曦·本地清 W-V4.3.1 (S001)", "晨曦·本地清 W-V4.3.1 (S001) [自动清理]" };
                IntPtr hWnd = IntPtr.Zero;
                foreach (string n in names)
                {
                    hWnd = Native.FindWindow(null, n);
                    if (hWnd != IntPtr.Zero) break;
                }
                if (hWnd == IntPtr.Zero)
                    hWnd = Native.FindWindow("WindowsForms10.Window.8.app", null);
                if (hWnd != IntPtr.Zero)
                {
                    // 9 is SW_RESTORE, which un-minimises the window before it is raised.
                    if (Native.IsIconic(hWnd)) Native.ShowWindow(hWnd, 9);
                    Native.BringWindowToTop(hWnd);
                    // Windows may refuse a foreground change from a background process, so the
                    // window may only flash; failures are ignored.
                    Native.SetForegroundWindow(hWnd);
                }
            }
            catch { }
        }

        /// <summary>崩溃/未处理异常写入 crash_log.txt（兜底诊断，便于用户反馈）。</summary>
        private static void LogCrash(Exception ex)
        {
            // The log is appended to, so repeated crashes accumulate, and every error is swallowed
            // so logging cannot throw from inside an exception handler.
            try
            {
                string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("异常类型：" + ex.GetType().FullName);
                sb.AppendLine("信息：" + ex.Message);
                sb.AppendLine("堆栈：" + ex.StackTrace);
                sb.AppendLine("----------------------------------------");
                File.AppendAllText(f, sb.ToString());
            }
            catch { }
        }
    }
}
