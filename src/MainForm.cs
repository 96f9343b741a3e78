/*
 * Main window of a local cleaner: a physical-memory gauge refreshed on a timer, a junk gauge that
 * turns into a segmented ring after a scan, a process list, and a category list driven by one
 * action button. Scanning and cleaning run on two BackgroundWorkers that share the categories
 * list, the busy flag and the junk totals. OnShown starts a 2 s one-shot timer that calls ScanNow.
 * Its completion stores the totals; CleanNow then confirms, checks the licence or trial, and runs
 * the clean worker, whose completion marks the result dirty and starts a rescan at once. A 30 ms
 * timer moves the needles while memAnimating or junkAnimating is set, and in auto-clean mode the
 * first scan chains into CleanNow and the following rescan reports and closes the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace PureCleaner
{
    /// <summary>主窗口：左侧 系统监视（内存仪表 + 垃圾饼图 + 进程列表），右侧 清理类别 + 日志。</summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// timer refreshes the memory gauge every 2 s, monitorTimer refreshes the process list
        /// every 1 s, and animTimer moves the needles every 30 ms; OnFormClosing stops all three.
        /// </summary>
        private Timer timer, monitorTimer, animTimer;
        private GaugeControl gMem, gJunk;
        private ProcessMonitorControl procMon;
        private CategoryListPanel catPanel;
        private Label lblFreed;
        private Label lblJunkStat;
        private Button btnMem, btnJunkClean, btnAdmin;
        private ProgressBar pbar;
        private Label labelSummary;
        private ListBox listLog;
        private ToolTip tip;
        private BackgroundWorker scanWorker, cleanWorker;
        private List<CleanCategory> categories;
        /// <summary>
        /// Set when a scan or clean starts and cleared in the worker completion handlers; ScanNow,
        /// CleanNow, the action buttons and the kill handler all return early while it is set, so
        /// at most one of the two workers is started from the UI at a time.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Bytes reported by the memory dialog the last time it freed anything; RefreshMem shows it
        /// only when it is above zero.
        /// </summary>
        private long lastFreed = 0;
        /// <summary>
        /// junkTotal is the byte total of the last scan and is the denominator for every junk
        /// percentage; junkCleaned adds up bytes deleted since that scan and is reset to zero by
        /// each scan completion.
        /// </summary>
        private long junkTotal = 0;
        private int junkCount = 0;
        private long junkCleaned = 0;
        private bool hasScanResult = false;   // 是否已扫描过
        private bool scanDirty = false;       // 清理后结果作废，需重扫
        private string lastCleanSummary = null;  // 上次清理结果，下次扫描完成后回显
        /// <summary>
        /// When true, CleanNow skips both the clean confirmation and the elevation prompt.
        /// </summary>
        private bool autoConfirm = false;     // 自动清理模式
        private bool autoConfirmPending = false; // 扫描完成后转入清理
        private string autoCleanResult = null;   // 自动清理结果摘要
        /// <summary>
        /// Static so they can be filled in before the form exists; OnShown reads them, so they must
        /// be set before the window is shown.
        /// </summary>
        internal static bool AutoCleanMode = false;
        internal static int[] AutoCleanCats = null;
        /// <summary>
        /// The clean worker caps its progress at elapsed time divided by this value and keeps
        /// reporting until this many milliseconds have passed, so a clean lasts at least 12 s even
        /// when nothing is deleted.
        /// </summary>
        internal const int CleanPaceMs = 12000;  // 清理动画总时长：人为放慢，看着行云流水

        // 聚合动画：增量推动表针，最后对准真实值
        private int animTick = 0;
        /// <summary>
        /// Centre values the needles swing around: memRealPct is the measured memory percentage,
        /// junkRealPct the share of junkTotal cleared so far.
        /// </summary>
        private double memRealPct = 0, junkRealPct = 0;
        private bool memAnimating = false;
        /// <summary>
        /// Frames left in the memory animation; BtnMem_Click sets 33, which at 30 ms per frame is
        /// about 1 s.
        /// </summary>
        private int memAnimTicksLeft = 0;
        private bool junkAnimating = false;
        /// <summary>
        /// closing is set in OnFormClosing and makes timers, progress handlers and worker loops
        /// stop early; closeRequested makes a worker completion call Close again once the worker is
        /// done.
        /// </summary>
        private bool closing = false;
        private bool closeRequested = false;

        /// <summary>
        /// Order matters here: BuildUI creates catPanel, tip, btnAdmin and gMem before the category
        /// rows, UpdateAdminUi and RefreshMem use them.
        /// </summary>
        public MainForm()
        {
            Text = "晨曦·本地清 W-V4.3.1 (S001)";
            ClientSize = new Size(1160, 720);
            MinimumSize = new Size(1160, 720);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Ui.Bg; ForeColor = Ui.Fg;
            Font = new Font("Microsoft YaHei UI", 9f);
            StartPosition = FormStartPosition.CenterScreen;
            BuildUI();
            // 右侧宣传区
            PromoPanel promo = new PromoPanel();
            // Placed at x = 960, just right of the content area, which is why the client width is
            // 1160 = 960 + 200.
            promo.SetBounds(960, 0, 200, 720);
            Controls.Add(promo);
            // The panel rows are added in the same order as the list, so an index from
            // CheckedIndices is used directly as an index into categories throughout this class.
            categories = Cleaner.BuildCategories();
            foreach (var cat in categories) catPanel.AddItem(cat.Name, cat.Tip, tip);

            // 智能按钮：一个按钮随状态切换
            catPanel.CreateActionButton();
            catPanel.ActionButton.Click += ActionButton_Click;

            UpdateAdminUi();
            RefreshMem();
            timer = new Timer();
            timer.Interval = 2000;
            timer.Tick += (s, e) => RefreshMem();
            timer.Start();
            monitorTimer = new Timer();
            monitorTimer.Interval = 1000; // 进程监视 1 秒
            // The tick can still arrive while the form is closing, so the refresh is skipped once
            // closing is set or the form is disposed.
            monitorTimer.Tick += (s, e) => { if (!closing && !IsDisposed) procMon.RefreshData(); };
            monitorTimer.Start();
            // 可视化动画定时器
            animTimer = new Timer();
            animTimer.Interval = 30;
            animTimer.Tick += (s, e) => AnimTick();
            animTimer.Start();

            // Both workers report progress on the UI thread through their ProgressChanged handlers
            // and accept a cancel request.
            scanWorker = new BackgroundWorker(); scanWorker.WorkerReportsProgress = true; scanWorker.WorkerSupportsCancellation = true;
            scanWorker.DoWork += ScanWorker_DoWork; scanWorker.ProgressChanged += ScanWorker_Progress; scanWorker.RunWorkerCompleted += ScanWorker_Completed;
            cleanWorker = new BackgroundWorker(); cleanWorker.WorkerReportsProgress = true; cleanWorker.WorkerSupportsCancellation = true;
            cleanWorker.DoWork += CleanWorker_DoWork; cleanWorker.ProgressChanged += CleanWorker_Progress; cleanWorker.RunWorkerCompleted += CleanWorker_Completed;
        }

        /// <summary>
        /// Runs once the window is visible: writes the environment line first (ScanNow keeps it as
        /// item 0), logs the licence state, arms the auto-scan timer and applies auto-clean
        /// settings.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // 系统与环境信息：显示在日志区，让新手一眼看懂本机情况
            string os = GetOsInfo();
            string fw = GetDotNetVersion();
            listLog.Items.Add("[环境] " + os + " · .NET Framework " + fw + " · " + (IsAdmin() ? "管理员" : "普通权限"));
            // GetDotNetVersion returns this text only when the v4 Full registry key is absent, so
            // the warning appears only in that case.
            if (fw == "缺失")
            {
                MessageBox.Show(
                    "检测到系统缺少 .NET Framework 4.x 运行环境，本工具无法运行。\n\n" +
                    "Windows 10 / Windows 11 均自带 .NET Framework，\n" +
                    "请先通过 Windows 更新安装系统补丁后再试。",
                    "环境检查", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // 系列授权（免费方案：一年一证）
            try
            {
                // Any exception from the licence checks is swallowed by the empty catch below, so
                // the window still starts with at most a missing log line.
                string machineCode; SeriesAuth.LicenseInfo lic;
                bool activated = SeriesAuth.CheckActivated(out machineCode, out lic);
                if (activated)
                {
                    // An activated but expired licence shows the renewal box with the machine
                    // code; an unexpired one only writes a log line.
                    if (lic.Expired)
                    {
                        listLog.Items.Add("[授权] 免费注册已到期，可免费续期（一年注册一次）");
                        MessageBox.Show(
                            "您的免费注册已到期（上次有效期至 " + lic.ExpireDate.ToString("yyyy-MM-dd") + "）。\n\n" +
                            "本软件是免费软件，只需一年免费注册一次。\n" +
                            "请复制下方机器码，发给软件提供者免费领取新的注册码：\n\n" + machineCode + "\n\n" +
                            "联系邮箱：service@vendor.example\n" +
                            "（也可点击右侧「晨曦系列·更多工具」查看其它软件）",
                            "免费续期提醒", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        int rem = SeriesAuth.GetDaysRemaining();
                        // A value from 0 to 30 inclusive gets the nearing-expiry wording; any
                        // other value, negative included, gets the plain remaining-days wording.
                        if (rem >= 0 && rem <= 30) listLog.Items.Add("[授权] 免费注册将在 " + rem + " 天后到期");
                        else listLog.Items.Add("[授权] 免费注册有效，剩余 " + rem + " 天");
                    }
                }
                else listLog.Items.Add("[授权] 免费软件：首次使用请领取免费注册码（一年注册一次）");
            }
            catch { }
            // 启动完成后自动扫描（2 秒延迟）
            autoScanTimer = new Timer();
            // The handler stops the timer first, so it fires only once; the log line is written
            // after the 2 s wait has already passed.
            autoScanTimer.Interval = 2000;
            autoScanTimer.Tick += (s2, e2) =>
            {
                autoScanTimer.Stop();
                if (closing || IsDisposed) return;
                listLog.Items.Add("[自动] 启动完成，2 秒后自动扫描…");
                ScanNow();
            };
            autoScanTimer.Start();

            // 自动清理模式（--autoclean）：勾选指定类别并自动确认，扫描完成后清理
            if (AutoCleanMode)
            {
                // These flags are set after the timer is started, but the first scan can begin no
                // earlier than 2 s later, so autoConfirmPending is in place before that scan
                // completes.
                autoConfirm = true;
                // Without a category list the panel keeps whatever rows it already has checked.
                if (AutoCleanCats != null && AutoCleanCats.Length > 0)
                    catPanel.SetChecked(AutoCleanCats);
                autoConfirmPending = true;
                Text = (Text ?? "") + " [自动清理]";
            }
        }

        private Timer autoScanTimer;

        // ---------- 系统与环境信息 ----------
        /// <summary>获取操作系统类型（Windows 10 / Windows 11 等）</summary>
        private static string GetOsInfo()
        {
            try
            {
                // Any exception here falls through to the catch and returns the unknown-system
                // text.
                Version v = Environment.OSVersion.Version;
                string name;
                // Build decides between the two names: for example 10.0.22631 gives Windows 11 and
                // 10.0.19045 gives Windows 10.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT && v.Major == 10)
                {
                    // Windows 10 与 Windows 11 都是 10.x 内核，Build >= 22000 即 Windows 11
                    name = v.Build >= 22000 ? "Windows 11" : "Windows 10";
                }
                else if (v.Major >= 6)
                    name = "Windows " + v.ToString();
                else
                    name = "Windows (版本 " + v.ToString() + ")";
                string arch = Environment.Is64BitOperatingSystem ? "64 位" : "32 位";
                return name + " · " + arch;
            }
            catch { return "未知系统"; }
        }

        /// <summary>获取 .NET Framework 版本（Windows 10/11 自带 .NET Framework 4.x）</summary>
        private static string GetDotNetVersion()
        {
            try
            {
                // Reads the Release value under the v4 Full key; a missing key returns the missing
                // marker that OnShown warns about, and any exception returns the unknown marker.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full"))
                {
                    if (k == null) return "缺失";
                    object rel = k.GetValue("Release");
                    if (rel == null) return "4.x";
                    // Thresholds are tested from highest to lowest, so the first one reached names
                    // the version, and a value below all of them reports 4.5.
                    int r = Convert.ToInt32(rel);
                    if (r >= 528040) return "4.8";
                    if (r >= 461808) return "4.7.2";
                    if (r >= 461308) return "4.7.1";
                    if (r >= 460798) return "4.7";
                    if (r >= 394802) return "4.6.2";
                    if (r >= 394254) return "4.6.1";
                    if (r >= 393295) return "4.6";
                    return "4.5";
                }
            }
            catch { return "未知"; }
        }
        // ---------- 动画 ----------
        private void AnimTick()
        {
            // Called every 30 ms; each flag animates its own gauge independently.
            if (closing || IsDisposed) return;
            animTick++;

            // 内存表针：缓慢呼吸脉动，N 帧后对准真实值
            if (memAnimating)
            {
                // Amplitude 22 points with a period of about 2π / 0.3 ≈ 21 frames (≈ 0.63 s); for
                // memRealPct = 60 the needle swings between 38 and 82, and the clamp keeps it
                // within 5..98.
                double osc = 22 * Math.Sin(animTick * 0.3);
                double v = memRealPct + osc;
                if (v < 5) v = 5;
                if (v > 98) v = 98;
                gMem.Value = v;
                gMem.CenterBig = v.ToString("0") + "%";
                // Below 55 green, below 78 amber, otherwise red, so 60 shows amber.
                gMem.CenterColor = v < 55 ? Ui.Green : v < 78 ? Ui.Amber : Ui.Red;
                gMem.Invalidate();
                memAnimTicksLeft--;
                // When the countdown ends the custom colour is dropped and RefreshMem, now seeing
                // memAnimating false, writes the measured value back to the needle.
                if (memAnimTicksLeft <= 0)
                {
                    memAnimating = false;
                    gMem.CenterColor = Color.Empty;
                    RefreshMem();
                }
            }

            // 垃圾表针：清理中轻微摆动，清理完对准真实值
            if (junkAnimating)
            {
                // Amplitude 16 points around the cleared share, clamped to 2..99; nothing here
                // ends this animation, the scan and clean completion handlers clear junkAnimating.
                double o = 16 * Math.Sin(animTick * 0.4);
                double v = junkRealPct + o;
                if (v < 2) v = 2;
                if (v > 99) v = 99;
                gJunk.Value = v;
                gJunk.Invalidate();
            }
        }

        // ---------- UI ----------
        private void BuildUI()
        {
            // ----- 标题栏 -----
            var lbl = new Label();
            // All controls use fixed pixel bounds; the window has a fixed border and a minimum
            // size equal to the client size, so these positions stay valid.
            lbl.Text = "晨曦·本地清 W-V4.3.1";
            lbl.SetBounds(24, 14, 320, 30);
            lbl.Font = new Font(Font.FontFamily, 18, FontStyle.Bold);
            lbl.ForeColor = Ui.Fg;
            Controls.Add(lbl);
            var si = new Label();
            si.Text = "S001 晨曦系列 · W-V4.3.1 · 完全离线";
            si.SetBounds(26, 50, 340, 18);
            si.ForeColor = Ui.Dim;
            Controls.Add(si);
            var btnAuth = new Button(); btnAuth.Text = "设置"; btnAuth.SetBounds(540, 26, 72, 32);
            btnAuth.FlatStyle = FlatStyle.Flat; btnAuth.FlatAppearance.BorderSize = 1; btnAuth.FlatAppearance.BorderColor = Ui.Track;
            btnAuth.BackColor = Ui.Card; btnAuth.ForeColor = Ui.Fg;
            btnAuth.Click += BtnAuth_Click; Controls.Add(btnAuth);
            var btnAbout = new Button(); btnAbout.Text = "关于"; btnAbout.SetBounds(696, 26, 72, 32);
            btnAbout.FlatStyle = FlatStyle.Flat; btnAbout.FlatAppearance.BorderSize = 1; btnAbout.FlatAppearance.BorderColor = Ui.Track;
            btnAbout.BackColor = Ui.Card; btnAbout.ForeColor = Ui.Fg;
            btnAbout.Click += BtnAbout_Click; Controls.Add(btnAbout);
            var btnStartup = new Button(); btnStartup.Text = "启动项"; btnStartup.SetBounds(618, 26, 72, 32);
            btnStartup.FlatStyle = FlatStyle.Flat; btnStartup.FlatAppearance.BorderSize = 1; btnStartup.FlatAppearance.BorderColor = Ui.Track;
            btnStartup.BackColor = Ui.Card; btnStartup.ForeColor = Ui.Fg;
            btnStartup.Click += BtnStartup_Click; Controls.Add(btnStartup);
            // Its text and enabled state are set later by UpdateAdminUi according to the current
            // rights.
            btnAdmin = new Button(); btnAdmin.SetBounds(780, 26, 156, 32);
            btnAdmin.FlatStyle = FlatStyle.Flat; btnAdmin.FlatAppearance.BorderSize = 1; btnAdmin.FlatAppearance.BorderColor = Ui.Track;
            btnAdmin.BackColor = Ui.Card; btnAdmin.ForeColor = Ui.Fg;
            btnAdmin.Click += BtnAdmin_Click; Controls.Add(btnAdmin);
            // Created here because the constructor passes it to catPanel.AddItem for each category
            // row.
            tip = new ToolTip();

            // ----- 左侧：系统监视区 -----
            gMem = new GaugeControl(); gMem.SetBounds(36, 84, 252, 252); gMem.Title = "内存占用"; gMem.AutoColor = true; Controls.Add(gMem);
            gJunk = new GaugeControl(); gJunk.SetBounds(312, 84, 252, 252); gJunk.Title = "垃圾分布 · 清理进度"; Controls.Add(gJunk);

            btnMem = new Button(); btnMem.Text = "立即清理内存"; btnMem.SetBounds(80, 352, 168, 40);
            btnMem.FlatStyle = FlatStyle.Flat; btnMem.FlatAppearance.BorderSize = 0; btnMem.BackColor = Ui.Accent; btnMem.ForeColor = Color.White;
            btnMem.Font = new Font(Font.FontFamily, 10, FontStyle.Bold); btnMem.Cursor = Cursors.Hand;
            btnMem.Click += BtnMem_Click;
            tip.SetToolTip(btnMem, "真清理：列出占物理内存最多的进程，勾选后结束它们，物理内存真实下降。\n绿色=建议清理，黄色=谨慎，红色=系统关键（已锁定）。清理后再扫不会回弹。");
            Controls.Add(btnMem);
            lblFreed = new Label(); lblFreed.Text = "上次释放：—"; lblFreed.SetBounds(80, 398, 220, 20); lblFreed.ForeColor = Ui.Dim; Controls.Add(lblFreed);

            // Starts disabled; ScanWorker_Completed enables it only when a scan found more than
            // zero bytes, and CleanWorker_Completed disables it again.
            btnJunkClean = new Button(); btnJunkClean.Text = "清理垃圾"; btnJunkClean.SetBounds(356, 352, 168, 40); btnJunkClean.Enabled = false;
            btnJunkClean.FlatStyle = FlatStyle.Flat; btnJunkClean.FlatAppearance.BorderSize = 0; btnJunkClean.BackColor = Ui.Green; btnJunkClean.ForeColor = Color.White;
            btnJunkClean.Font = new Font(Font.FontFamily, 10, FontStyle.Bold); btnJunkClean.Cursor = Cursors.Hand;
            btnJunkClean.Click += BtnJunkClean_Click;
            tip.SetToolTip(btnJunkClean, "清理右侧勾选的垃圾类别（清理前会再次确认）。\n清理过程会缓缓进行（约 12 秒），表针边清边摆，看着很解压。");
            Controls.Add(btnJunkClean);
            lblJunkStat = new Label(); lblJunkStat.Text = "尚未扫描"; lblJunkStat.SetBounds(356, 398, 220, 20); lblJunkStat.ForeColor = Ui.Dim; Controls.Add(lblJunkStat);

            // 进程监视（清理内存实做）
            procMon = new ProcessMonitorControl();
            procMon.SetBounds(36, 436, 528, 268);
            // The list raises this with a process name and PID; ProcMon_KillRequested confirms and
            // ends the process.
            procMon.KillRequested += ProcMon_KillRequested;
            Controls.Add(procMon);

            // ----- 右侧：清理类别 + 操作 + 日志 -----
            var clabel = new Label(); clabel.Text = "垃圾清理类别"; clabel.SetBounds(596, 84, 200, 24); clabel.Font = new Font(Font.FontFamily, 12, FontStyle.Bold); clabel.ForeColor = Ui.Fg; Controls.Add(clabel);

            catPanel = new CategoryListPanel(); catPanel.SetBounds(596, 116, 340, 274); Controls.Add(catPanel);

            pbar = new ProgressBar(); pbar.SetBounds(596, 400, 340, 18); Controls.Add(pbar);
            // This text is replaced by progress messages once the auto-scan starts.
            labelSummary = new Label(); labelSummary.SetBounds(596, 424, 340, 40); labelSummary.ForeColor = Ui.Dim; labelSummary.Text = "启动 2 秒后自动扫描…";
            Controls.Add(labelSummary);

            // 日志
            listLog = new ListBox(); listLog.SetBounds(596, 470, 340, 140); listLog.IntegralHeight = false; listLog.HorizontalScrollbar = true;
            listLog.BackColor = Ui.Card; listLog.ForeColor = Ui.Fg; listLog.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(listLog);

            // 安全声明
            var safety = new Label();
            safety.SetBounds(596, 618, 340, 92);
            safety.ForeColor = Ui.Dim; safety.Font = new Font(Font.FontFamily, 8.5f);
            safety.Text = "安全说明：完全离线运行 —— 不联网、不后台驻留、不自启动、不修改注册表、不上传数据。\n清理对象仅限上方列出的缓存/临时文件，占用中的文件自动跳过。\n全部源码见 PureCleaner.cs，可用 build.ps1 自行编译验证。";
            Controls.Add(safety);
        }

        // ---------- 智能按钮 ----------
        private void UpdateSmartButton()
        {
            // Three states: never scanned shows start scan, dirty after a clean shows rescan,
            // otherwise the clean action; callers set hasScanResult and scanDirty before calling
            // this.
            if (!hasScanResult)
            {
                catPanel.ActionButton.Text = "开始扫描";
                catPanel.ActionButton.BackColor = Ui.Accent;
            }
            else if (scanDirty)
            {
                catPanel.ActionButton.Text = "重新扫描";
                catPanel.ActionButton.BackColor = Ui.Accent;
            }
            else
            {
                catPanel.ActionButton.Text = "清理所选类别";
                catPanel.ActionButton.BackColor = Ui.Green;
            }
        }

        private void ActionButton_Click(object sender, EventArgs e)
        {
            // Uses the same test as UpdateSmartButton, so a click does what the button text says.
            if (busy) return;
            if (!hasScanResult || scanDirty) ScanNow();
            else CleanNow();
        }

        private void BtnJunkClean_Click(object sender, EventArgs e)
        {
            if (busy) return;
            // This button never scans; without a current result it only points the user to the
            // action button.
            if (!hasScanResult || scanDirty)
            {
                MessageBox.Show("请先扫描（点击右侧列表中间的「开始扫描」）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            CleanNow();
        }

        // ---------- 管理员提权 ----------
        private static bool IsAdmin()
        {
            // Any failure while reading the identity counts as not administrator.
            try { using (var id = WindowsIdentity.GetCurrent()) { var p = new WindowsPrincipal(id); return p.IsInRole(WindowsBuiltInRole.Administrator); } }
            catch { return false; }
        }

        private void UpdateAdminUi()
        {
            if (IsAdmin()) { btnAdmin.Text = "✓ 管理员运行中"; btnAdmin.Enabled = false; }
            else { btnAdmin.Text = "以管理员身份重启"; btnAdmin.Enabled = true; }
        }

        private void BtnAdmin_Click(object sender, EventArgs e)
        {
            // The runas verb asks for elevation; this instance exits only when Process.Start
            // returns normally, and if the prompt is declined the exception is caught and the
            // current window stays.
            var psi = new ProcessStartInfo { FileName = Application.ExecutablePath, Verb = "runas", UseShellExecute = true };
            try { Process.Start(psi); Application.Exit(); }
            catch { }
        }

        // ---------- 系列授权 ----------
        private void BtnAuth_Click(object sender, EventArgs e)
        {
            if (closing) return;
            using (var af = new AuthForm()) af.ShowDialog(this);
        }

        private void BtnAbout_Click(object sender, EventArgs e)
        {
            if (closing) return;
            using (var af = new AboutForm()) af.ShowDialog(this);
        }

        private void BtnStartup_Click(object sender, EventArgs e)
        {
            if (closing) return;
            try
            {
                using (var sf = new StartupForm()) sf.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动项管理打开失败：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>核心清理功能前的授权门禁：未激活且试用用完 → 弹出授权窗口。</summary>
        private bool AuthGate()
        {
            // Activated passes, and so does an unused trial without consuming it; CleanNow is
            // where a trial is actually spent. Otherwise the user is told and the licence dialog
            // opens.
            string mc; SeriesAuth.LicenseInfo lic;
            bool activated = SeriesAuth.CheckActivated(out mc, out lic);
            if (activated) return true;
            int left = SeriesAuth.GetTrialRemaining();
            if (left > 0) return true;
            MessageBox.Show("免费试用次数已用完。\n\n请输入注册码激活后继续使用（点右上角「设置」）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            BtnAuth_Click(this, EventArgs.Empty);
            return false;
        }

        // ---------- 内存 ----------
        private static Native.MEMORYSTATUSEX ReadMem()
        {
            // dwLength must hold the structure size before the call, as GlobalMemoryStatusEx
            // requires.
            var ms = new Native.MEMORYSTATUSEX(); ms.dwLength = (uint)Marshal.SizeOf(typeof(Native.MEMORYSTATUSEX));
            Native.GlobalMemoryStatusEx(ref ms); return ms;
        }
        private void RefreshMem()
        {
            if (closing || IsDisposed) return;
            var ms = ReadMem();
            ulong used = ms.ullTotalPhys - ms.ullAvailPhys;
            // Used share of physical memory, e.g. 16 GiB total with 4 GiB available gives 75; a
            // zero total yields 0 instead of dividing by zero.
            double pct = ms.ullTotalPhys == 0 ? 0 : used * 100.0 / ms.ullTotalPhys;
            // While the breathing animation runs only the text lines below are updated, so the 2 s
            // refresh does not overwrite the moving needle.
            if (!memAnimating) { gMem.Value = pct; gMem.CenterBig = pct.ToString("0") + "%"; }
            gMem.CenterSub1 = "已用 " + Cleaner.Fmt((long)used) + " / " + Cleaner.Fmt((long)ms.ullTotalPhys);
            gMem.CenterSub2 = "可用 " + Cleaner.Fmt((long)ms.ullAvailPhys);
            gMem.Invalidate();
            if (lastFreed > 0) lblFreed.Text = "上次释放：约 " + Cleaner.Fmt(lastFreed);
        }

        private void BtnMem_Click(object sender, EventArgs e)
        {
            if (busy || closing) return;
            if (!AuthGate()) return;
            // 打开「内存清理」窗口：列出占内存的真实进程 + 「清理」按钮实际结束所选进程
            long freed = 0;
            using (var dlg = new MemoryCleanForm())
            {
                dlg.ShowDialog(this);
                // Read before the using block disposes the dialog.
                freed = dlg.FreedBytes;
            }
            if (freed > 0) lastFreed = freed;
            RefreshMem();
            // 释放了内存：表针呼吸约 1 秒（30 ms × 33 帧）后对准清理后测得的真实值
            if (freed > 0) { memRealPct = gMem.Value; memAnimTicksLeft = 33; memAnimating = true; }
            procMon.RefreshData();
        }

        // ---------- 进程监视「结束」 ----------
        private void ProcMon_KillRequested(string name, int pid)
        {
            if (busy || closing) return;
            if (!AuthGate()) return;
            string msg = "确定要结束进程 \"" + name + "\"（PID " + pid + "）吗？\n\n" +
                         "· 该进程未保存的数据可能会丢失；\n" +
                         "· 如果它是某个程序的一部分，该程序可能会关闭或出错；\n" +
                         "· 系统关键进程已被保护，不会显示「结束」按钮。";
            if (MessageBox.Show(msg, "结束进程", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                // GetProcessById throws ArgumentException when no process has that PID, which the
                // first catch reports as already exited.
                Process p = Process.GetProcessById(pid);
                // The name is read before Kill so it is available for the log line.
                string pn = p.ProcessName;
                p.Kill();
                // Inserted at index 0 so the newest action sits at the top of the log.
                listLog.Items.Insert(0, "[进程] 已结束: " + pn + " (PID " + pid + ")");
                procMon.RefreshData();
            }
            catch (ArgumentException) { MessageBox.Show("该进程可能已经退出，无需结束。", "结束进程", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { MessageBox.Show("未能结束进程: " + name + "\n" + ex.Message, "结束进程", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }

        // ---------- 扫描 ----------
        private void ScanNow()
        {
            if (busy || closing) return;
            // An empty selection is rejected before busy is set, so nothing needs undoing.
            int[] sel = catPanel.CheckedIndices();
            if (sel.Length == 0) { MessageBox.Show("请至少勾选一个清理类别。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            busy = true;
            catPanel.SetItemsEnabled(false); catPanel.ActionButton.Enabled = false;
            btnMem.Enabled = false; btnJunkClean.Enabled = false; procMon.SetButtonsEnabled(false);
            // If the first log line is the environment line it is kept and only the rest is
            // removed; otherwise the whole log is cleared.
            if (listLog.Items.Count > 0 && listLog.Items[0].ToString().StartsWith("[环境]"))
            { while (listLog.Items.Count > 1) listLog.Items.RemoveAt(1); }
            else listLog.Items.Clear();
            labelSummary.Text = "正在扫描…"; pbar.Value = 0;
            // The selected indices are the worker argument, so the worker does not touch the panel
            // from its thread.
            scanWorker.RunWorkerAsync(sel);
        }

        private void ScanWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread; Cleaner.ScanCategory fills each category's Count, Size and
            // file list, which CleanNow and the clean worker read later.
            var idxs = (int[])e.Argument; var w = (BackgroundWorker)sender;
            var log = new List<string>(); long total = 0; int cnt = 0; int done = 0;
            // 扫描进度回调：让进度在扫描期间跟着动起来
            string curName = "";
            // A static hook on Cleaner; ScanWorker_Completed sets it back to null.
            Cleaner.ScanProgressCallback = scanned =>
            {
                // Percent counts finished categories only, e.g. with 3 selected and 1 done it is 1
                // * 100 / 3 = 33; reporting errors are ignored.
                try { w.ReportProgress(done * 100 / idxs.Length, "正在扫描: " + curName + "（已扫描 " + scanned + " 个文件）"); }
                catch { }
            };
            foreach (int idx in idxs)
            {
                // When closing, the loop stops and the partial totals are still returned.
                if (closing) break;
                var c = categories[idx];
                curName = c.Name;
                try { w.ReportProgress(done * 100 / idxs.Length, "正在扫描: " + c.Name); } catch { }
                Cleaner.ScanCategory(c); done++;
                log.Add("[" + c.Name + "]  " + c.Count + " 项,  " + Cleaner.Fmt(c.Size));
                total += c.Size; cnt += c.Count;
            }
            // Unpacked by position in ScanWorker_Completed: log lines, total bytes, item count.
            e.Result = new object[] { log, total, cnt };
        }

        private void ScanWorker_Progress(object sender, ProgressChangedEventArgs e)
        {
            if (closing || IsDisposed) return;
            // Percent and message come from the worker's ReportProgress calls.
            pbar.Value = e.ProgressPercentage;
            labelSummary.Text = (string)e.UserState;
        }

        private void ScanWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (IsDisposed) return;
            // 扫描结束，清除进度回调
            Cleaner.ScanProgressCallback = null;
            var r = (object[])e.Result;
            var log = (List<string>)r[0]; long total = (long)r[1]; int cnt = (int)r[2];

            pbar.Value = 100;
            // The summary of the preceding clean is shown once, in front of the rescan result, and
            // then cleared.
            string prefix = lastCleanSummary != null ? "上次清理 " + lastCleanSummary + " · " : "";
            lastCleanSummary = null;
            labelSummary.Text = prefix + "扫描完成: 共 " + cnt + " 项, " + Cleaner.Fmt(total);
            foreach (var s in log) listLog.Items.Add(s);

            // Totals the found items in admin-only categories while running without administrator
            // rights, so the log can say they will not be deletable.
            int adminNeed = 0; long adminSize = 0;
            foreach (int idx in catPanel.CheckedIndices())
            {
                var c = categories[idx];
                if (c.NeedAdmin && !IsAdmin() && c.Size > 0) { adminNeed += c.Count; adminSize += c.Size; }
            }
            if (adminNeed > 0) listLog.Items.Add("[提示] " + adminNeed + " 项(" + Cleaner.Fmt(adminSize) + ") 位于需要管理员权限的目录，当前普通权限无法删除：点右上角「以管理员身份重启」后清理才有效");

            // A new scan makes any earlier cleaned total and junk animation meaningless, so both
            // are reset here.
            junkTotal = total; junkCount = cnt; junkCleaned = 0;
            junkRealPct = 0; junkAnimating = false; gJunk.CenterColor = Color.Empty;
            gJunk.Segments.Clear();
            // One ring segment per checked category with bytes found; the colour is Palette[index
            // % Palette.Length], so a category keeps its colour across scans.
            if (junkTotal > 0)
            {
                // 「垃圾分布」分割环：按本次扫描每类大小的真实占比着色
                gJunk.SegmentMode = true;
                int[] sel = catPanel.CheckedIndices();
                for (int k = 0; k < sel.Length; k++)
                {
                    CleanCategory cat = categories[sel[k]];
                    if (cat.Size <= 0) continue;
                    var seg = new GaugeControl.Seg();
                    seg.Name = cat.Name;
                    seg.Size = cat.Size;
                    seg.Color = Ui.Palette[sel[k] % Ui.Palette.Length];
                    gJunk.Segments.Add(seg);
                }
                gJunk.Value = 0;
                gJunk.CenterBig = Cleaner.Fmt(junkTotal);
                gJunk.CenterSub1 = "共 " + junkCount + " 项 · 待清理";
                gJunk.CenterSub2 = "点击「清理所选类别」";
                lblJunkStat.Text = "待清理：" + Cleaner.Fmt(junkTotal) + " · " + junkCount + " 项";
            }
            else
            {
                gJunk.SegmentMode = false;
                gJunk.Value = 0; gJunk.CenterBig = "无垃圾"; gJunk.CenterSub1 = "扫描未发现可清理内容"; gJunk.CenterSub2 = "";
                lblJunkStat.Text = "扫描未发现可清理内容";
            }
            gJunk.Invalidate();

            // Flags are updated before UpdateSmartButton reads them.
            hasScanResult = true; scanDirty = false;
            UpdateSmartButton();
            btnJunkClean.Enabled = junkTotal > 0;
            catPanel.SetItemsEnabled(true); catPanel.ActionButton.Enabled = true; btnMem.Enabled = true; procMon.SetButtonsEnabled(true);
            busy = false;
            // 窗口正在关闭（正常关闭流程）
            if (closeRequested) { Close(); return; }
            // 自动清理：扫描完成后立即清理
            if (autoConfirmPending) { autoConfirmPending = false; CleanNow(); return; }
            // 自动清理完成后弹窗提示并退出
            if (AutoCleanMode && autoCleanResult != null)
            {
                // Reached on the rescan that follows an auto clean, because autoCleanResult is set
                // only in CleanWorker_Completed in auto-clean mode.
                string doneMsg = "自动清理完成：\n" + autoCleanResult + "\n\n窗口即将关闭。";
                try { MessageBox.Show(doneMsg, "晨曦·本地清", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
                // Marks the close as requested so any later worker completion also calls Close.
                closeRequested = true;
                Close();
            }
        }

        // ---------- 执行清理 ----------
        private void CleanNow()
        {
            if (busy || closing) return;
            if (!AuthGate()) return;
            // Sizes and counts come from the last scan stored in each category, not from a fresh
            // look at the disk.
            int[] sel = catPanel.CheckedIndices(); long total = 0; int totalItems = 0;
            var names = new StringBuilder(); var adminOnlyNames = new StringBuilder(); bool hasRecycle = false; bool hasAdminOnly = false;
            foreach (int idx in sel)
            {
                var c = categories[idx]; total += c.Size; totalItems += c.Count; names.Append("  · ").Append(c.Name).AppendLine();
                // The recycle bin is cleaned even when the scan counted zero items, which is why
                // it bypasses the empty check below.
                if (c.IsRecycleBin) hasRecycle = true;
                if (c.NeedAdmin && !IsAdmin() && c.Size > 0) { adminOnlyNames.Append("  · ").Append(c.Name).AppendLine(); hasAdminOnly = true; }
            }
            if (totalItems == 0 && !hasRecycle) { MessageBox.Show("所选类别没有扫描到可清理的内容，请先扫描。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string msg = "将清理 " + totalItems + " 项文件，预计释放 " + Cleaner.Fmt(total) + "。\n\n涉及类别:\n" + names.ToString() +
                (hasAdminOnly ? "\n⚠ 以下类别需要管理员权限，当前普通权限下无法删除：\n" + adminOnlyNames.ToString() + "\n" : "") +
                (hasRecycle ? "\n注意：回收站将被清空！\n" : "") +
                "\n清理过程约 " + (CleanPaceMs/1000) + " 秒，请欣赏指针工作的样子 😊\n正在被程序使用的文件会自动跳过。确定继续吗？";
            // The confirmation lists every category, flags admin-only ones and the recycle bin,
            // and is skipped entirely in auto-clean mode.
            if (!autoConfirm && MessageBox.Show(msg, "确认清理", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // 检测是否需要管理员权限
            if (!autoConfirm && hasAdminOnly)
            {
                // Offered only when an admin-only category has bytes and this instance is not
                // elevated.
                string adminPrompt = "检测到需要管理员权限才能彻底清理的项目（Windows\\Temp、Windows.old、注册表、卸载残留等）。\n\n" +
                                     "将以管理员身份重新启动并自动完成全部清理（仅本次，不驻留后台）。是否继续？";
                if (MessageBox.Show(adminPrompt, "需要管理员权限", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // The selected indices are passed on the command line, so the elevated
                    // instance checks the same categories by index. This relies on BuildCategories
                    // returning the same order.
                    // If the elevated start is declined or fails, this instance cleans with its
                    // own rights instead.
                    if (RelaunchAsAdmin(sel)) { Application.Exit(); return; }
                }
            }

            // 授权门禁：免费试用计次；用完则要求激活
            string mc; SeriesAuth.LicenseInfo lic;
            // The trial is spent here, after all confirmations, so cancelling a dialog above does
            // not use one up.
            bool activated = SeriesAuth.CheckActivated(out mc, out lic);
            if (!activated)
            {
                // A false result means no trial is left; the licence dialog opens and no clean
                // starts.
                int left; bool ok = SeriesAuth.ConsumeTrial(out left);
                if (!ok)
                {
                    MessageBox.Show("免费试用次数已用完。\n\n请输入注册码激活后继续使用（点右上角「设置」）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    BtnAuth_Click(this, EventArgs.Empty);
                    return;
                }
                listLog.Items.Insert(0, "[试用] 本次为免费试用（剩余 " + left + " 次，点「设置」可激活）");
            }

            // Same lock-out as ScanNow; CleanWorker_Completed releases it.
            busy = true; catPanel.SetItemsEnabled(false); catPanel.ActionButton.Enabled = false; btnMem.Enabled = false; btnJunkClean.Enabled = false; procMon.SetButtonsEnabled(false);
            labelSummary.Text = "正在清理…"; pbar.Value = 0;
            cleanWorker.RunWorkerAsync(sel);
        }

        /// <summary>非管理员权限下，以管理员身份重新启动并直接带参数执行清理（本次，不留启动项）。</summary>
        private bool RelaunchAsAdmin(int[] idxs)
        {
            try
            {
                // Builds arguments such as --autoclean --cats=2,5,7 for the selection {2, 5, 7}.
                var sb = new StringBuilder("--autoclean --cats=");
                for (int i = 0; i < idxs.Length; i++) { if (i > 0) sb.Append(','); sb.Append(idxs[i]); }
                var psi = new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = sb.ToString(),
                    Verb = "runas",            // 触发 UAC 提权
                    UseShellExecute = true
                };
                Process.Start(psi);
                // True only when the start call returned without an exception; a declined prompt
                // or a failed start returns false.
                return true;
            }
            catch { return false; }
        }

        private void CleanWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread; each category's Deleted, DeletedSize, Skipped and NoPerm
            // counters are filled here and summed by CleanWorker_Completed.
            var idxs = (int[])e.Argument; var w = (BackgroundWorker)sender;
            var log = new List<string>(); long deleted = 0;

            var sw = Stopwatch.StartNew();
            // Time share of the pace, capped at 1: at 3000 ms it is 0.25.
            Func<double> frac = () => { double f = sw.ElapsedMilliseconds / (double)CleanPaceMs; return f > 1 ? 1 : f; };
            // 进度只进不退：取时间节奏与真实清理量中较小者推进
            double curFrac = 0;
            // Clamps f into [curFrac, 1] so reported progress never goes back; the byte figure is
            // junkTotal × f, e.g. 200 MB at 0.25 reports 50 MB.
            Action<string, double> rep = (msg, f) =>
            {
                try
                {
                    if (f > 1) f = 1;
                    if (f < curFrac) f = curFrac;
                    curFrac = f;
                    long done = junkTotal > 0 ? (long)(junkTotal * f) : 0;
                    int pct = (int)(f * 100.0); if (pct > 100) pct = 100;
                    w.ReportProgress(pct, new object[] { msg + "  " + pct + "%", done });
                }
                catch { }
            };

            foreach (int idx in idxs)
            {
                if (closing) break;
                var c = categories[idx];
                // 大目录/回收站/命令/注册表/卸载残留：一次原子操作
                if (c.IsRecycleBin || c.DeleteWholeDir || c.CmdLine != null || c.RegistryClean || c.UninstallResidue)
                {
                    // These kinds are handled in one call, so progress moves once for the whole
                    // category.
                    Cleaner.CleanCategoryAtomic(c);
                    deleted += c.DeletedSize;
                    double f = junkTotal > 0 ? (double)deleted / junkTotal : 0;
                    string msg = c.IsRecycleBin ? "正在清空回收站…" : c.DeleteWholeDir ? "正在删除: " + c.Name + "（大目录，可能需数分钟，请耐心等待）" : c.RegistryClean ? "正在清理注册表: " + c.Name : c.UninstallResidue ? "正在清理: " + c.Name : "正在执行: " + c.Name;
                    // Progress follows the slower of time and real deletion: at 6000 ms (0.5) with
                    // 80% of the bytes deleted it reports 0.5.
                    rep(msg, Math.Min(frac(), f));
                    log.Add("[清理] " + c.Name + " 完成" + (c.Deleted > 0 ? "，真删 " + c.Deleted + " 项(" + Cleaner.Fmt(c.DeletedSize) + ")" : "") + (c.Skipped > 0 ? "，跳过(占用) " + c.Skipped + " 项" : "") + (c.NoPerm > 0 ? "，无权限(需管理员) " + c.NoPerm + " 项" : ""));
                }
                else
                {
                    int fileCount = c.Files.Count;
                    // The clean counters start from zero, as in CleanCategoryAtomic.
                    c.Skipped = 0; c.Deleted = 0; c.DeletedSize = 0; c.NoPerm = 0;
                    // An empty category is logged and skipped, including DeleteEmptyRoots.
                    if (fileCount == 0) { log.Add("[清理] " + c.Name + " 完成(无内容)"); continue; }
                    int processed = 0;
                    while (processed < fileCount && !closing)
                    {
                        // Files go in batches of at most 400 followed by a short sleep and a
                        // progress report; 1000 files run as 400, 400 and 200.
                        int batch = Math.Min(400, fileCount - processed);
                        for (int i = 0; i < batch; i++) { Cleaner.CleanFile(c.Files[processed], c); processed++; }
                        Thread.Sleep(6); // 让出 UI 线程，表针一格一格平滑上升
                        // Bytes from finished categories plus this category's running total.
                        long doneBytes = deleted + c.DeletedSize;
                        double f = junkTotal > 0 ? (double)doneBytes / junkTotal : 0;
                        rep("正在清理: " + c.Name, Math.Min(frac(), f));
                    }
                    // Added only after the loop, because the loop reads DeletedSize as a running
                    // value.
                    deleted += c.DeletedSize;
                    // Runs after the files of the category are processed.
                    Cleaner.DeleteEmptyRoots(c);
                    log.Add("[清理] " + c.Name + " 完成，真删 " + c.Deleted + " 项(" + Cleaner.Fmt(c.DeletedSize) + ")" + (c.Skipped > 0 ? "，跳过(占用) " + c.Skipped + " 项" : "") + (c.NoPerm > 0 ? "，无权限(需管理员) " + c.NoPerm + " 项" : ""));
                }
            }

            // 节奏：按时间推满进度，凑足清理总时长
            while (sw.ElapsedMilliseconds < CleanPaceMs && !closing)
            {
                // Keeps reporting until the pace time has passed, so the last report reaches 100%.
                rep("正在整理…", frac());
                Thread.Sleep(50);
            }

            // Unpacked by position in CleanWorker_Completed: log lines, bytes deleted.
            e.Result = new object[] { log, deleted };
        }

        private void CleanWorker_Progress(object sender, ProgressChangedEventArgs e)
        {
            if (closing || IsDisposed) return;
            // The worker sends an object array of message text and bytes done.
            var s = (object[])e.UserState;
            pbar.Value = e.ProgressPercentage;
            labelSummary.Text = (string)s[0];
            long doneBytes = (long)s[1];
            // 垃圾表针动起来：实时上升至已清理比例
            if (junkTotal > 0)
            {
                // AnimTick swings the needle around this share until CleanWorker_Completed stops
                // the animation.
                junkRealPct = doneBytes * 100.0 / junkTotal;
                junkAnimating = true;
                gJunk.CenterColor = Ui.Amber;
                gJunk.Value = junkRealPct;
                gJunk.CenterBig = "已清理 " + Cleaner.Fmt(doneBytes);
                gJunk.CenterSub1 = "剩余约 " + Cleaner.Fmt(Math.Max(0, junkTotal - doneBytes));
                gJunk.Invalidate();
            }
        }

        private void CleanWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (IsDisposed) return;
            // The totals below are summed from the category counters, while the deleted value
            // returned here moves the gauge.
            var r = (object[])e.Result;
            var log = (List<string>)r[0]; long deleted = (long)r[1];
            pbar.Value = 100;

            int delItems = 0, skipItems = 0, noPermItems = 0; long delSize = 0;
            // Uses the panel's checked indices at completion time rather than the worker argument.
            foreach (int idx in catPanel.CheckedIndices())
            {
                var c = categories[idx]; delItems += c.Deleted; skipItems += c.Skipped; noPermItems += c.NoPerm; delSize += c.DeletedSize;
            }
            string summary = "清理完成：真删 " + delItems + " 项 (" + Cleaner.Fmt(delSize) + ")";
            if (skipItems > 0) summary += " · 跳过(占用) " + skipItems + " 项";
            if (noPermItems > 0) summary += " · 无权限(需管理员) " + noPermItems + " 项";
            labelSummary.Text = summary;
            lastCleanSummary = summary;
            if (AutoCleanMode) autoCleanResult = summary;
            log.Insert(0, "[结果] " + summary);
            foreach (var s in log) listLog.Items.Add(s);

            // 垃圾分布 · 清理进度 —— 用实际清理量更新表针
            junkAnimating = false; junkCleaned += deleted;
            long remaining = junkTotal - junkCleaned; if (remaining < 0) remaining = 0;
            if (junkTotal > 0)
            {
                gJunk.Value = junkCleaned * 100.0 / junkTotal;
                gJunk.CenterColor = Ui.Green;
                gJunk.CenterBig = "已清理 " + Cleaner.Fmt(junkCleaned);
                gJunk.CenterSub1 = "剩余约 " + Cleaner.Fmt(remaining);
                gJunk.CenterSub2 = "共 " + junkCount + " 项 · 建议重新扫描";
                lblJunkStat.Text = "已清理：约 " + Cleaner.Fmt(junkCleaned) + " · 剩余约 " + Cleaner.Fmt(remaining);
            }
            gJunk.Invalidate();

            // Marks the scan result as outdated, so the action button offers a rescan.
            scanDirty = true; UpdateSmartButton();
            btnJunkClean.Enabled = false;
            catPanel.SetItemsEnabled(true); catPanel.ActionButton.Enabled = true; btnMem.Enabled = true; procMon.SetButtonsEnabled(true);
            busy = false;
            // A close requested during the clean is carried out now that the worker is done.
            if (closeRequested) { Close(); return; }
            if (!closing && !IsDisposed)
            {
                // 自动重新体检：真实删除后立即重扫，按实际剩余量显示新的垃圾数量
                busy = true; catPanel.SetItemsEnabled(false); catPanel.ActionButton.Enabled = false; btnJunkClean.Enabled = false; procMon.SetButtonsEnabled(false);
                labelSummary.Text = "清理完成，正在重新扫描验证…"; pbar.Value = 0;
                // Starts the rescan directly instead of through ScanNow, so the empty-selection
                // check and log clearing there are not applied.
                scanWorker.RunWorkerAsync(catPanel.CheckedIndices());
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Flags are set first so timer ticks, progress handlers and worker loops that run
            // after this return early.
            closeRequested = true;
            closing = true;
            if (timer != null) timer.Stop();
            if (monitorTimer != null) monitorTimer.Stop();
            if (animTimer != null) animTimer.Stop();
            if (autoScanTimer != null) autoScanTimer.Stop();
            // CancelAsync only requests cancellation; the worker loops stop because they check
            // closing, and the completion handlers return early once the form is disposed.
            if (scanWorker != null && scanWorker.IsBusy) scanWorker.CancelAsync();
            if (cleanWorker != null && cleanWorker.IsBusy) cleanWorker.CancelAsync();
            base.OnFormClosing(e);
        }
    }
}
