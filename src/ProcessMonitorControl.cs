/*
 * Shows a live panel of the seven processes with the largest working sets and a bar history of
 * system-wide CPU use, all drawn by hand in OnPaint. Each RefreshData call takes a fresh snapshot:
 * memory load from GlobalMemoryStatusEx, then the process list sorted by working set, then one CPU
 * reading from the change in GetSystemTimes since the previous call, then a repaint. Rows that may
 * be ended get a kill button beside them, and clicking it only raises KillRequested with the row's
 * name and id, so the subscriber does the actual ending. The caller sets the refresh pace, and the
 * first CPU reading is always zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PureCleaner
{
    internal class ProcessMonitorControl : Control
    {
        /// <summary>
        /// Length of the CPU history with one sample per RefreshData call; once full, the oldest
        /// sample drops off the left of the graph.
        /// </summary>
        private const int MaxCpuSamples = 36;

        /// <summary>
        /// Snapshot of one process taken in RefreshData; a kill button's Tag points at it, so a
        /// click reports the name and id seen at that refresh.
        /// </summary>
        private class ProcRow
        {
            internal string Name;
            internal int Pid;
            internal long Mem;
            internal Color Color;
            internal bool Killable;
        }

        private List<ProcRow> rows = new List<ProcRow>();
        private List<double> cpuSamples = new List<double>();
        /// <summary>
        /// Read once so the control never offers a kill button for the process it runs in.
        /// </summary>
        private int selfPid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// One button per displayed row, made once in the constructor; RefreshData moves, shows or
        /// hides them and never creates new ones.
        /// </summary>
        private Button[] killButtons = new Button[7];
        /// <summary>
        /// Remembered so that buttons made visible by a later refresh take the current enabled
        /// state instead of a stale one.
        /// </summary>
        private bool buttonsEnabled = true;
        private double totalMemPct;
        private double currentCpu;
        /// <summary>
        /// Totals from the previous GetSystemTimes call; CPU use is the change between two calls,
        /// and cpuInit marks that a baseline exists.
        /// </summary>
        private ulong cpuBusyLast;
        private ulong cpuTotalLast;
        private bool cpuInit;

        internal event Action<string, int> KillRequested;

        public ProcessMonitorControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Bg;
            ForeColor = Ui.Fg;
            // Buttons start hidden and get a row, a position and a Tag only when RefreshData finds
            // a killable process for that slot.
            for (int i = 0; i < 7; i++)
            {
                Button b = new Button();
                b.Text = "结束";
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.BackColor = Color.FromArgb(58, 64, 88);
                b.ForeColor = Color.FromArgb(255, 140, 140);
                b.Font = new Font(this.Font.FontFamily, 8f);
                b.Cursor = Cursors.Hand;
                b.Visible = false;
                b.Click += new EventHandler(KillButton_Click);
                Controls.Add(b);
                killButtons[i] = b;
            }
        }

        private void KillButton_Click(object sender, EventArgs e)
        {
            Button b = (Button)sender;
            ProcRow r = b.Tag as ProcRow;
            // A button without a ProcRow Tag has no row to report, so the click is dropped.
            if (r == null) { return; }
            if (KillRequested != null)
            {
                KillRequested(r.Name, r.Pid);
            }
        }

        internal void SetButtonsEnabled(bool enabled)
        {
            buttonsEnabled = enabled;
            foreach (Button b in killButtons)
            {
                b.Enabled = enabled;
            }
        }

        /// <summary>
        /// Matches the lowercased name, without extension as Process.ProcessName gives it, against
        /// a fixed list of system and shell processes plus purecleaner; a null or empty name also
        /// counts as protected, so such a row gets no kill button.
        /// </summary>
        internal static bool IsProtectedName(string name)
        {
            if (string.IsNullOrEmpty(name)) { return true; }
            string l = name.ToLowerInvariant();
            switch (l)
            {
                case "system":
                case "idle":
                case "registry":
                case "memory compression":
                case "secure system":
                case "smss":
                case "csrss":
                case "wininit":
                case "winlogon":
                case "services":
                case "lsass":
                case "lsm":
                case "svchost":
                case "dllhost":
                case "spoolsv":
                case "audiodg":
                case "fontdrvhost":
                case "dwm":
                case "conhost":
                case "explorer":
                case "purecleaner":
                case "logonui":
                case "sihost":
                case "taskhostw":
                case "ctfmon":
                case "runtimebroker":
                case "shellexperiencehost":
                case "startmenuexperiencehost":
                case "searchhost":
                case "searchui":
                    return true;
                default:
                    return false;
            }
        }

        internal void RefreshData()
        {
            Native.MEMORYSTATUSEX m = new Native.MEMORYSTATUSEX();
            m.dwLength = (uint)Marshal.SizeOf(typeof(Native.MEMORYSTATUSEX));
            // If the call fails, the previous percentage stays. Used share is (total - available)
            // / total, so 16 GB total with 4 GB available gives 75%, and a zero total yields 0
            // instead of a division by zero.
            if (Native.GlobalMemoryStatusEx(ref m))
            {
                totalMemPct = m.ullTotalPhys == 0 ? 0 : (m.ullTotalPhys - m.ullAvailPhys) * 100.0 / m.ullTotalPhys;
            }
            List<ProcRow> all = new List<ProcRow>();
            foreach (Process p in Process.GetProcesses())
            {
                // Reading a process can throw, for example when it exits mid-loop or access is
                // denied; such processes are skipped, as are those reporting no working set.
                try
                {
                    long mem = p.WorkingSet64;
                    if (mem <= 0) { continue; }
                    ProcRow r = new ProcRow();
                    r.Name = p.ProcessName;
                    r.Pid = p.Id;
                    r.Mem = mem;
                    r.Color = Color.White;
                    r.Killable = p.Id != selfPid && !IsProtectedName(p.ProcessName);
                    all.Add(r);
                }
                catch { }
            }
            // Largest first, so the first seven entries are the heaviest processes.
            all.Sort(CompareMem);
            rows.Clear();
            int take = Math.Min(7, all.Count);
            for (int i = 0; i < take; i++)
            {
                ProcRow r = all[i];
                // Colors are handed out by rank and wrap if the palette is shorter than seven;
                // OnPaint uses the same color for the swatch and the bar.
                r.Color = Ui.Palette[i % Ui.Palette.Length];
                rows.Add(r);
            }
            // Button i lines up with row i: rows are drawn from y 50 in 26-pixel steps, so row 2
            // sits at y 102 and its button at 103, right of the memory text that ends at x 298.
            // Slots past the row count or holding a protected process hide their button.
            for (int i = 0; i < 7; i++)
            {
                if (i < rows.Count && rows[i].Killable)
                {
                    killButtons[i].Visible = true;
                    killButtons[i].Enabled = buttonsEnabled;
                    killButtons[i].SetBounds(306, 50 + i * 26 + 1, 58, 20);
                    killButtons[i].Tag = rows[i];
                }
                else
                {
                    killButtons[i].Visible = false;
                }
            }
            double cpu = ReadCpu();
            currentCpu = cpu;
            cpuSamples.Add(cpu);
            while (cpuSamples.Count > MaxCpuSamples) { cpuSamples.RemoveAt(0); }
            Invalidate();
        }

        /// <summary>
        /// Descending comparison: a larger working set sorts before a smaller one.
        /// </summary>
        private static int CompareMem(ProcRow a, ProcRow b)
        {
            if (a.Mem < b.Mem) { return 1; }
            if (a.Mem > b.Mem) { return -1; }
            return 0;
        }

        private double ReadCpu()
        {
            Native.FILETIME idle, kernel, user;
            if (!Native.GetSystemTimes(out idle, out kernel, out user)) { return 0; }
            // GetSystemTimes gives idle, kernel and user time as FILETIMEs split into 32-bit
            // halves; kernel time already includes idle time, so busy is kernel + user - idle and
            // total is kernel + user.
            ulong idleT = ((ulong)idle.dwHighDateTime << 32) | idle.dwLowDateTime;
            ulong kernT = ((ulong)kernel.dwHighDateTime << 32) | kernel.dwLowDateTime;
            ulong userT = ((ulong)user.dwHighDateTime << 32) | user.dwLowDateTime;
            ulong total = kernT + userT;
            ulong busy = total - idleT;
            // One reading has nothing to compare against, so the first call only stores the
            // baseline and reports 0.
            if (!cpuInit)
            {
                cpuBusyLast = busy;
                cpuTotalLast = total;
                cpuInit = true;
                return 0;
            }
            ulong busyD = busy - cpuBusyLast;
            ulong totalD = total - cpuTotalLast;
            cpuBusyLast = busy;
            cpuTotalLast = total;
            // If busy grew by 300 and total by 1000 since the last call, the result is 30%; two
            // calls with no elapsed time give 0 instead of dividing by zero.
            if (totalD == 0) { return 0; }
            return busyD * 100.0 / totalD;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (Font titleFont = new Font(this.Font.FontFamily, 11f, FontStyle.Bold))
            using (SolidBrush titleBrush = new SolidBrush(Ui.Fg))
            {
                g.DrawString("进程实时监控", titleFont, titleBrush, 6, 6);
            }

            using (Font f = new Font(this.Font.FontFamily, 9f))
            using (SolidBrush b = new SolidBrush(Ui.Dim))
            {
                string memStr = "内存 " + totalMemPct.ToString("0") + "% · CPU " + currentCpu.ToString("0") + "%";
                SizeF sz = g.MeasureString(memStr, f);
                g.DrawString(memStr, f, b, Width - sz.Width - 8, 10);
            }

            using (Font listFont = new Font(this.Font.FontFamily, 8.5f))
            using (SolidBrush head = new SolidBrush(Ui.Dim))
            {
                g.DrawString("进程内存占用 TOP（实时）", listFont, head, 8, 30);
            }

            // Starting at 1 keeps the bar scaling from dividing by zero. The largest row gets the
            // full 116-pixel bar and the others scale to it, so half its memory gives 58 pixels.
            long maxMem = 1;
            foreach (ProcRow r in rows)
            {
                if (r.Mem > maxMem) { maxMem = r.Mem; }
            }

            using (Font nameFont = new Font(this.Font.FontFamily, 8.5f))
            {
                int y = 50;
                foreach (ProcRow r in rows)
                {
                    using (SolidBrush cb = new SolidBrush(r.Color))
                    {
                        g.FillRectangle(cb, 8, y + 3, 10, 12);
                    }
                    string nm = r.Name;
                    // Trailing characters are removed until the name fits in 88 pixels and stops
                    // short of the bar at x 118, but at least one character is kept.
                    while (g.MeasureString(nm, nameFont).Width > 88 && nm.Length > 1)
                    {
                        nm = nm.Substring(0, nm.Length - 1);
                    }
                    using (SolidBrush tb = new SolidBrush(Ui.Fg))
                    {
                        g.DrawString(nm, nameFont, tb, 22, y + 1);
                    }
                    int barW = (int)((double)r.Mem / maxMem * 116.0);
                    // Any row, however small, keeps a visible 2-pixel bar.
                    if (barW < 2) { barW = 2; }
                    using (SolidBrush bb = new SolidBrush(r.Color))
                    {
                        g.FillRectangle(bb, 118, y + 4, barW, 10);
                    }
                    using (SolidBrush mb = new SolidBrush(Ui.Dim))
                    {
                        string ms = Cleaner.Fmt(r.Mem);
                        SizeF sz = g.MeasureString(ms, nameFont);
                        // Right-aligned to end at x 298, just before the kill buttons at x 306.
                        g.DrawString(ms, nameFont, mb, 298 - sz.Width, y + 1);
                    }
                    y += 26;
                }
            }

            using (Pen pen = new Pen(Ui.Track, 1f))
            {
                g.DrawLine(pen, 374, 34, 374, Height - 8);
            }

            using (Font cpuTitleFont = new Font(this.Font.FontFamily, 8.5f))
            using (SolidBrush cpuTitleBrush = new SolidBrush(Ui.Dim))
            {
                g.DrawString("CPU 使用率", cpuTitleFont, cpuTitleBrush, 382, 30);
            }

            // The graph runs from y 48 to 18 pixels above the bottom edge, leaving room for the
            // footer line.
            int gtop = 48;
            int gbottom = Height - 18;
            int gh = gbottom - gtop;

            using (Pen basePen = new Pen(Ui.Track, 2f))
            {
                g.DrawLine(basePen, 382, gbottom, Width - 8, gbottom);
            }

            int n = cpuSamples.Count;
            if (n == 0)
            {
                using (Font gf = new Font(this.Font.FontFamily, 8.5f))
                using (SolidBrush t = new SolidBrush(Ui.Dim))
                {
                    g.DrawString("采集中…", gf, t, 382, gtop + gh / 2 - 8);
                }
            }
            else
            {
                int gap = 1;
                // Samples share the width from x 382 to 8 pixels before the right edge, with
                // 1-pixel gaps and the oldest at the left; width 600 with 36 samples gives (600 -
                // 390 - 35) / 36 ≈ 4.9 pixels per bar.
                float barWf = (float)(Width - 8 - 382 - gap * (n - 1)) / n;
                for (int i = 0; i < n; i++)
                {
                    double v = cpuSamples[i];
                    // Clamped to 0..100 before scaling to the graph height, and any nonzero value
                    // is drawn at least 2 pixels tall so light load stays visible.
                    if (v < 0) { v = 0; }
                    if (v > 100) { v = 100; }
                    float bh = (float)(gh * v / 100.0);
                    if (bh < 2 && v > 0) { bh = 2; }
                    float x = 382f + i * (barWf + gap);
                    // Below 55 is green, below 78 is amber and anything higher is red; the large
                    // readout below uses the same thresholds.
                    Color bc = v < 55 ? Ui.Green : (v < 78 ? Ui.Amber : Ui.Red);
                    using (SolidBrush bb = new SolidBrush(bc))
                    {
                        g.FillRectangle(bb, x, gbottom - bh, barWf, bh);
                    }
                }
                using (Font bigFont = new Font(this.Font.FontFamily, 18f, FontStyle.Bold))
                using (SolidBrush valBrush = new SolidBrush(currentCpu < 55 ? Ui.Green : (currentCpu < 78 ? Ui.Amber : Ui.Red)))
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    g.DrawString(currentCpu.ToString("0") + "%", bigFont, valBrush, new RectangleF(382, gtop + 8, Width - 8 - 382, 40), sf);
                }
            }

            using (Font lf = new Font(this.Font.FontFamily, 8.5f))
            using (SolidBrush tb = new SolidBrush(Ui.Dim))
            {
                // Repeats the top row's process, or shows a dash when no process could be read.
                string line = "内存大户: " + (rows.Count > 0 ? rows[0].Name + " " + Cleaner.Fmt(rows[0].Mem) : "—");
                g.DrawString(line, lf, tb, 8, Height - 18);
            }
        }
    }
}
