/*
 * Lists programs that start automatically, from the Run and RunOnce keys under HKLM and HKCU and
 * from the current user's Startup folder, and switches them on or off reversibly. A registry entry
 * is disabled by renaming its value with an XG_OFF_ prefix while keeping its data and value kind.
 * A folder entry is disabled by appending .xgdisabled to its file name. Each StartupItem records
 * where it came from, so ToggleSelected can locate it again. After every toggle the list is
 * rebuilt from the registry and the disk. Scan errors are swallowed, so unreadable keys or folders
 * simply contribute no rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PureCleaner
{
    /// <summary>启动项条目。Source 标识来源（HKLM-Run/HKCU-Run/RunOnce/启动文件夹）。</summary>
    class StartupItem
    {
        /// <summary>
        /// Name has the disable marker stripped for display; Command holds the registry data or,
        /// for folder items, the full file path.
        /// </summary>
        internal string Name;
        internal string Command;
        internal string Source;
        internal bool Disabled;       // true=已禁用（我们改名前缀后的状态）
        internal string RegHive;      // "HKLM"/"HKCU" 或 null（文件夹项）
        internal string RegSub;       // 子路径
        internal string RegValueName; // 实际值名称（可能带前缀）
        internal string FilePath;     // 文件夹项：文件完整路径
    }

    class StartupForm : Form
    {
        private ListView list;
        private Button btnDisable, btnEnable, btnRefresh, btnClose;
        /// <summary>
        /// The list is refilled on every refresh; each ListViewItem's Tag points at one element so
        /// the toggle logic can act on the selection.
        /// </summary>
        private List<StartupItem> items = new List<StartupItem>();

        public StartupForm()
        {
            Text = "启动项管理";
            ClientSize = new Size(720, 480);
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
            hint.Text = "禁用启动项可加快开机速度。注册表项禁用后保留原值（加 XG_OFF_ 前缀），可随时恢复。";
            hint.SetBounds(12, 10, 696, 34);
            hint.ForeColor = Ui.Dim;
            Controls.Add(hint);

            list = new ListView();
            list.View = View.Details;
            list.FullRowSelect = true;
            list.GridLines = true;
            list.SetBounds(12, 52, 696, 360);
            list.BackColor = Ui.Card; list.ForeColor = Ui.Fg;
            list.Columns.Add("状态", 70);
            list.Columns.Add("名称", 180);
            list.Columns.Add("命令", 300);
            list.Columns.Add("来源", 130);
            Controls.Add(list);

            btnDisable = new Button();
            btnDisable.Text = "禁用所选";
            btnDisable.SetBounds(12, 424, 110, 36);
            btnDisable.FlatStyle = FlatStyle.Flat; btnDisable.BackColor = Ui.Accent; btnDisable.ForeColor = Color.White;
            btnDisable.Click += delegate { ToggleSelected(true); };
            Controls.Add(btnDisable);
            btnEnable = new Button();
            btnEnable.Text = "启用所选";
            btnEnable.SetBounds(130, 424, 110, 36);
            btnEnable.FlatStyle = FlatStyle.Flat; btnEnable.BackColor = Ui.Card; btnEnable.ForeColor = Ui.Fg;
            btnEnable.Click += delegate { ToggleSelected(false); };
            Controls.Add(btnEnable);
            btnRefresh = new Button();
            btnRefresh.Text = "刷新";
            btnRefresh.SetBounds(248, 424, 90, 36);
            btnRefresh.FlatStyle = FlatStyle.Flat; btnRefresh.BackColor = Ui.Card; btnRefresh.ForeColor = Ui.Fg;
            btnRefresh.Click += delegate { RefreshList(); };
            Controls.Add(btnRefresh);
            btnClose = new Button();
            btnClose.Text = "关闭";
            btnClose.SetBounds(620, 424, 88, 36);
            btnClose.FlatStyle = FlatStyle.Flat; btnClose.BackColor = Ui.Card; btnClose.ForeColor = Ui.Fg;
            btnClose.Click += delegate { Close(); };
            Controls.Add(btnClose);
        }

        private void RefreshList()
        {
            // Both collections are cleared so that a refresh never duplicates rows.
            items.Clear();
            list.Items.Clear();
            // The call order fixes the display order: HKLM Run, HKCU Run, HKLM RunOnce, HKCU
            // RunOnce, then the Startup folder.
            CollectRegistry(items, Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKLM-Run");
            CollectRegistry(items, Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKCU-Run");
            CollectRegistry(items, Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "HKLM-RunOnce");
            CollectRegistry(items, Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "HKCU-RunOnce");
            CollectStartupFolder(items);
            foreach (StartupItem it in items)
            {
                ListViewItem lvi = new ListViewItem(it.Disabled ? "已禁用" : "启用");
                lvi.SubItems.Add(it.Name);
                lvi.SubItems.Add(it.Command);
                lvi.SubItems.Add(it.Source);
                lvi.Tag = it;
                if (it.Disabled) lvi.ForeColor = Color.Gray;
                list.Items.Add(lvi);
            }
        }

        /// <summary>扫描指定注册表路径（前缀 XG_OFF_ 的视为已禁用）。</summary>
        private void CollectRegistry(List<StartupItem> list, RegistryKey root, string sub, string source)
        {
            try
            {
                using (RegistryKey k = root.OpenSubKey(sub))
                {
                    if (k == null) return;
                    // The hive label is chosen by reference comparison; any root other than
                    // LocalMachine is labelled HKCU.
                    string hiveName = (root == Registry.LocalMachine) ? "HKLM" : "HKCU";
                    foreach (string valName in k.GetValueNames())
                    {
                        try
                        {
                            // Non-string values such as DWORD or binary data yield null and are
                            // skipped; expandable strings come back with environment variables
                            // already expanded for display.
                            string content = k.GetValue(valName) as string;
                            if (content == null) continue;
                            // The prefix must sit at index 0 and is matched case-insensitively;
                            // "xg_off_Foo" counts as disabled and displays as "Foo".
                            bool disabled = valName.IndexOf("XG_OFF_", StringComparison.OrdinalIgnoreCase) == 0;
                            string displayName = disabled ? valName.Substring("XG_OFF_".Length) : valName;
                            list.Add(new StartupItem
                            {
                                Name = displayName, Command = content, Source = source, Disabled = disabled,
                                RegHive = hiveName, RegSub = sub, RegValueName = valName
                            });
                        }
                        catch { /* 单个 value 异常不影响其他条目 */ }
                    }
                }
            }
            catch { /* 单个路径异常不影响其他路径 */ }
        }

        /// <summary>扫描用户启动文件夹（*.xgdisabled 结尾的视为已禁用）。</summary>
        private void CollectStartupFolder(List<StartupItem> list)
        {
            // Only the current user's roaming Startup folder is scanned, not the all-users one.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
            try
            {
                if (!Directory.Exists(folder)) return;
                foreach (string f in Directory.GetFiles(folder))
                {
                    string name = Path.GetFileName(f);
                    // E.g. "app.lnk.xgdisabled" is listed as disabled under the name "app.lnk".
                    bool disabled = name.EndsWith(".xgdisabled", StringComparison.OrdinalIgnoreCase);
                    list.Add(new StartupItem
                    {
                        Name = disabled ? name.Substring(0, name.Length - ".xgdisabled".Length) : name,
                        Command = f, Source = "启动文件夹", Disabled = disabled, FilePath = f
                    });
                }
            }
            catch { }
        }

        /// <summary>批量执行所选项。禁用：注册表值加 XG_OFF_ 前缀（不删除原值，可恢复）；启用：去掉前缀。
        /// 启动文件夹同理：改扩展名为 .xgdisabled。</summary>
        private void ToggleSelected(bool disable)
        {
            if (list.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先选择一个启动项。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int ok = 0, fail = 0;
            foreach (ListViewItem lvi in list.SelectedItems)
            {
                StartupItem it = (StartupItem)lvi.Tag;
                if (it.RegHive != null)
                {
                    RegistryKey root = (it.RegHive == "HKLM") ? Registry.LocalMachine : Registry.CurrentUser;
                    try
                    {
                        // The key is opened writable; under HKLM this usually needs administrator
                        // rights, and a refusal lands in the catch blocks as a failure.
                        using (RegistryKey k = root.OpenSubKey(it.RegSub, true))
                        {
                            if (k == null) { fail++; continue; }
                            // DoNotExpandEnvironmentNames reads the raw data, so %VAR% references
                            // are written back unexpanded rather than frozen to this machine's
                            // values.
                            string content = k.GetValue(it.RegValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                            if (content == null) { fail++; continue; }
                            // The value keeps its kind, so an expandable string stays expandable.
                            RegistryValueKind kind = k.GetValueKind(it.RegValueName);
                            if (disable)
                            {
                                // An entry that already carries the prefix is left untouched but
                                // still counted as a success.
                                if (it.RegValueName.IndexOf("XG_OFF_", StringComparison.OrdinalIgnoreCase) != 0)
                                {
                                    k.DeleteValue(it.RegValueName, false);
                                    // E.g. "Foo" becomes "XG_OFF_Foo" with the same data and kind;
                                    // the old name is removed first, so only one of the two names
                                    // exists afterwards.
                                    k.SetValue("XG_OFF_" + it.RegValueName, content, kind);
                                }
                            }
                            else
                            {
                                if (it.RegValueName.IndexOf("XG_OFF_", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // The prefix is removed by length, so "xg_off_Foo" is restored
                                    // as "Foo" whatever its case.
                                    string orig = it.RegValueName.Substring("XG_OFF_".Length);
                                    k.DeleteValue(it.RegValueName, false);
                                    k.SetValue(orig, content, kind);
                                }
                            }
                            // The success count includes items that needed no rename because they
                            // were already in the requested state.
                            ok++;
                        }
                    }
                    catch (UnauthorizedAccessException) { fail++; }
                    catch { fail++; }
                }
                else if (it.FilePath != null)
                {
                    try
                    {
                        string path = it.FilePath;
                        if (disable)
                        {
                            // File.Move throws if the target name already exists, and that item is
                            // counted as a failure.
                            if (!path.EndsWith(".xgdisabled", StringComparison.OrdinalIgnoreCase))
                                File.Move(path, path + ".xgdisabled");
                        }
                        else
                        {
                            if (path.EndsWith(".xgdisabled", StringComparison.OrdinalIgnoreCase))
                                File.Move(path, path.Substring(0, path.Length - ".xgdisabled".Length));
                        }
                        ok++;
                    }
                    catch { fail++; }
                }
            }
            // The summary gives counts only; any failure adds a hint that administrator rights may
            // be needed.
            MessageBox.Show("操作完成：成功 " + ok + " 项" + (fail > 0 ? "，失败 " + fail + " 项（可能需管理员权限）" : "") + "。",
                "启动项管理", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Rebuilding rereads the renamed values and files, so the Tags again match the real
            // names for the next toggle.
            RefreshList();
        }
    }
}
