/*
 * Dialog that lists the 20 processes with the largest working sets and ends the ones the user
 * ticks. RefreshList snapshots every readable process into a ProcRow kept as the ListView item's
 * Tag. It locks this program's own process and any name for which
 * ProcessMonitorControl.IsProtectedName returns true, and the ItemChecked handler keeps locked
 * rows unticked. The Clean button asks for confirmation, calls EndChecked to kill each ticked
 * process by PID, reports the counts and the freed total, then rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PureCleaner
{
    /// <summary>
    /// 「立即清理内存」：列出占物理内存最多的 20 个进程，勾选后结束它们。
    /// 绿色=建议清理，黄色=谨慎（有主窗口，可能有未保存的工作），红色=系统关键或本程序（已锁定，不可勾选）。
    /// </summary>
    class MemoryCleanForm : Form
    {
        /// <summary>
        /// Snapshot of one process taken by RefreshList; Mem is the working set at that moment, and
        /// EndChecked later adds this value rather than a fresh reading.
        /// </summary>
        private class ProcRow
        {
            internal string Name;
            internal int Pid;
            internal long Mem;
            internal bool Locked;
            internal bool HasWindow;
        }

        private ListView list;
        private Button btnClean, btnClose;
        /// <summary>
        /// Read once when the form is created, so the dialog's own process is always marked locked.
        /// </summary>
        private int selfPid = Process.GetCurrentProcess().Id;
        /// <summary>本窗口打开期间已结束进程的工作集之和，MainForm 据此显示「上次释放」。</summary>
        internal long FreedBytes;

        public MemoryCleanForm()
        {
            Text = "内存清理";
            ClientSize = new Size(560, 480);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Bg; ForeColor = Ui.Fg;
            Font = new Font("Microsoft YaHei UI", 9.0f);
            Build();
            // Build must run first because RefreshList fills the ListView that Build creates.
            RefreshList();
        }

        private void Build()
        {
            Label hint = new Label();
            hint.Text = "勾选要结束的进程后点「清理」，物理内存真实下降。\n绿色=建议清理，黄色=谨慎（可能有未保存的工作），红色=系统关键（已锁定）。";
            hint.SetBounds(12, 10, 536, 34);
            hint.ForeColor = Ui.Dim;
            Controls.Add(hint);

            list = new ListView();
            list.View = View.Details;
            list.CheckBoxes = true;
            list.FullRowSelect = true;
            list.GridLines = true;
            list.SetBounds(12, 52, 536, 360);
            list.BackColor = Ui.Card; list.ForeColor = Ui.Fg;
            list.Columns.Add("进程", 200);
            list.Columns.Add("PID", 80);
            list.Columns.Add("内存", 100);
            list.Columns.Add("建议", 130);
            // 红色（锁定）行不可勾选
            list.ItemChecked += (s, e) =>
            {
                ProcRow r = e.Item.Tag as ProcRow;
                // Unticking from inside ItemChecked raises the event again, but that second call
                // sees Checked false and does nothing.
                if (r != null && r.Locked && e.Item.Checked) e.Item.Checked = false;
            };
            Controls.Add(list);

            btnClean = new Button();
            btnClean.Text = "清理";
            btnClean.SetBounds(12, 424, 110, 36);
            btnClean.FlatStyle = FlatStyle.Flat; btnClean.BackColor = Ui.Accent; btnClean.ForeColor = Color.White;
            btnClean.Click += BtnClean_Click;
            Controls.Add(btnClean);
            btnClose = new Button();
            btnClose.Text = "关闭";
            btnClose.SetBounds(460, 424, 88, 36);
            btnClose.FlatStyle = FlatStyle.Flat; btnClose.BackColor = Ui.Card; btnClose.ForeColor = Ui.Fg;
            btnClose.Click += delegate { Close(); };
            Controls.Add(btnClose);
        }

        private void RefreshList()
        {
            List<ProcRow> all = new List<ProcRow>();
            foreach (Process p in Process.GetProcesses())
            {
                // 已退出或无权读取的进程跳过
                try
                {
                    ProcRow r = new ProcRow();
                    r.Name = p.ProcessName;
                    r.Pid = p.Id;
                    r.Mem = p.WorkingSet64;
                    // The continue inside the try skips processes that report no working set.
                    if (r.Mem <= 0) { continue; }
                    r.Locked = r.Pid == selfPid || ProcessMonitorControl.IsProtectedName(r.Name);
                    // MainWindowHandle has its own try, so a failure here leaves HasWindow false
                    // and the row is still listed, in green.
                    try { r.HasWindow = p.MainWindowHandle != IntPtr.Zero; } catch { }
                    all.Add(r);
                }
                catch { }
            }
            // Compares b to a, so the list is sorted by memory, largest first.
            all.Sort((a, b) => b.Mem.CompareTo(a.Mem));
            list.Items.Clear();
            // Keeps at most the top 20 after sorting, fewer if fewer processes could be read.
            for (int i = 0; i < all.Count && i < 20; i++)
            {
                ProcRow r = all[i];
                ListViewItem lvi = new ListViewItem(r.Name);
                lvi.SubItems.Add(r.Pid.ToString());
                lvi.SubItems.Add(Cleaner.Fmt(r.Mem));
                // Locked takes priority over HasWindow for both the advice text and the row
                // colour.
                lvi.SubItems.Add(r.Locked ? "系统关键（已锁定）" : r.HasWindow ? "谨慎" : "建议清理");
                lvi.ForeColor = r.Locked ? Ui.Red : r.HasWindow ? Ui.Amber : Ui.Green;
                lvi.Tag = r;
                list.Items.Add(lvi);
            }
        }

        private void BtnClean_Click(object sender, EventArgs e)
        {
            if (list.CheckedItems.Count == 0)
            {
                MessageBox.Show("请先勾选要结束的进程。", "内存清理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string msg = "确定要结束所选的 " + list.CheckedItems.Count + " 个进程吗？\n\n" +
                         "· 这些进程未保存的数据可能会丢失；\n" +
                         "· 如果它是某个程序的一部分，该程序可能会关闭或出错；\n" +
                         "· 系统关键进程已被锁定，不会被结束。";
            // Any answer but Yes cancels, including closing the box.
            if (MessageBox.Show(msg, "内存清理", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            int failed; long freed;
            int ended = EndChecked(out failed, out freed);
            MessageBox.Show("已结束 " + ended + " 个进程" + (failed > 0 ? "，失败 " + failed + " 个" : "") + "，释放约 " + Cleaner.Fmt(freed) + "。",
                "内存清理", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Rebuilding drops the ended processes and clears all ticks.
            RefreshList();
        }

        /// <summary>结束勾选的进程：返回结束的个数，failed 为失败（已退出或无权限）的个数，freed 为结束进程的工作集之和。</summary>
        internal int EndChecked(out int failed, out long freed)
        {
            int ended = 0; failed = 0; freed = 0;
            foreach (ListViewItem lvi in list.CheckedItems)
            {
                // The Tag set in RefreshList supplies the PID; a process that has already exited
                // makes GetProcessById throw, and that is counted as failed.
                ProcRow r = (ProcRow)lvi.Tag;
                try
                {
                    using (Process p = Process.GetProcessById(r.Pid))
                    {
                        p.Kill();
                        // Waits up to 2 seconds; a timeout raises nothing, so the process still
                        // counts as ended.
                        p.WaitForExit(2000);
                    }
                    // freed adds the working set recorded in the snapshot, not a measurement taken
                    // after the exit.
                    ended++; freed += r.Mem;
                }
                catch { failed++; }
            }
            // FreedBytes keeps growing across repeated cleans while the form is open; the out
            // value freed covers this call only.
            FreedBytes += freed;
            return ended;
        }
    }
}
