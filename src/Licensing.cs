/*
 * Shows this machine's activation state and lets the user copy the machine code or enter a
 * registration key, plus a static About dialog. AuthForm reads its state from SeriesAuth once,
 * when it is built. It then lays out three group boxes: status, machine code with copy and mail
 * buttons, and key entry. A click on the activate button goes through DoActivate to
 * SeriesAuth.Activate. The form closes on success and never redraws its state, so what it shows
 * always reflects the moment it was built. Both dialogs share the Ui palette and a fixed,
 * parent-centred layout.
 */
using System;
using System.Drawing;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PureCleaner
{
    /// <summary>【授权对话框】自定义授权窗口，兼容仅触屏设备。</summary>
    class AuthForm : Form
    {
        public AuthForm()
        {
            Text = "设置 - 激活与授权";
            ClientSize = new Size(560, 345);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Bg; ForeColor = Ui.Fg;
            Font = new Font("Microsoft YaHei UI", 9.0f);
            // Build runs after Font is assigned because the status label derives its bold font
            // from Font.FontFamily.
            Build();
        }

        /// <summary>
        /// Only keyEdit and machineEdit are read after Build returns: DoActivate reads the key, and
        /// the two button handlers read the machine code.
        /// </summary>
        private TextBox keyEdit;
        private Label stateLbl;
        private Label infoLbl;
        private TextBox machineEdit;

        private void Build()
        {
            string machine;
            SeriesAuth.LicenseInfo info;
            // The machine code comes back through the out parameter even when the result is false,
            // so the machine-code box is filled in every state.
            bool act = SeriesAuth.CheckActivated(out machine, out info);
            // The trial count is fetched in every case but only shown when the machine is not
            // activated.
            int trialLeft = SeriesAuth.GetTrialRemaining();

            GroupBox gb = new GroupBox();
            gb.Text = " 授权状态 "; gb.SetBounds(16, 12, 528, 96);
            Controls.Add(gb);
            stateLbl = new Label();
            stateLbl.SetBounds(16, 24, 496, 26);
            stateLbl.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
            string expPart;
            if (act)
            {
                // An expired license shows its past expiry date; a valid one shows the date plus
                // GetDaysRemaining, e.g. "有效期至 <date>（剩余 30 天）".
                expPart = info.Expired ? "已于 " + info.ExpireDate.ToString("yyyy-MM-dd") + " 到期（可免费续期）"
                                       : "有效期至 " + info.ExpireDate.ToString("yyyy-MM-dd") + "（剩余 " + SeriesAuth.GetDaysRemaining() + " 天）";
                // X4 prints the batch id as four upper-case hex digits with zero padding, e.g. 42
                // becomes "002A".
                stateLbl.Text = "已激活（S001 · 批次 #" + info.BatchId.ToString("X4") + "）· " + expPart;
                // Red marks an expired license and green a valid one; the other branches use amber
                // while trial runs remain and red once they are used up.
                stateLbl.ForeColor = info.Expired ? Color.FromArgb(198, 40, 40) : Color.FromArgb(26, 127, 55);
            }
            else if (trialLeft > 0)
            {
                stateLbl.Text = "未激活 · 免费试用剩余 " + trialLeft + " 次";
                stateLbl.ForeColor = Color.FromArgb(184, 134, 11);
            }
            else
            {
                stateLbl.Text = "未激活 · 试用已用完，请激活";
                stateLbl.ForeColor = Color.FromArgb(198, 40, 40);
            }
            gb.Controls.Add(stateLbl);
            infoLbl = new Label();
            // info is only read when activated; otherwise the bound-device count is shown as 0.
            int bound = act ? info.BoundCount : 0;
            infoLbl.Text = "软件ID：S001    授权状态：" + (act ? "已激活" : "未激活") + "    已绑定设备：" + bound + " 台";
            infoLbl.SetBounds(16, 58, 496, 24);
            infoLbl.ForeColor = Ui.Dim;
            gb.Controls.Add(infoLbl);

            GroupBox gm = new GroupBox();
            gm.Text = " 本机机器码（复制后发给软件提供者，免费领取注册码） "; gm.SetBounds(16, 114, 528, 60);
            Controls.Add(gm);
            machineEdit = new TextBox();
            machineEdit.Text = machine; machineEdit.ReadOnly = true;
            machineEdit.SetBounds(16, 26, 306, 26);
            machineEdit.BackColor = Ui.Card; machineEdit.ForeColor = Ui.Fg;
            machineEdit.BorderStyle = BorderStyle.FixedSingle;
            gm.Controls.Add(machineEdit);
            Button copyBtn = new Button();
            copyBtn.Text = "复制"; copyBtn.SetBounds(424, 22, 88, 30);
            copyBtn.FlatStyle = FlatStyle.Flat; copyBtn.FlatAppearance.BorderSize = 0;
            copyBtn.BackColor = Ui.Accent; copyBtn.ForeColor = Color.White;
            copyBtn.Click += delegate { Clipboard.SetText(machineEdit.Text); MessageBox.Show("机器码已复制到剪贴板，可直接粘贴发给软件提供者。", "已复制", MessageBoxButtons.OK, MessageBoxIcon.Information); };
            gm.Controls.Add(copyBtn);
            Button getBtn = new Button();
            getBtn.Text = "发邮件领码"; getBtn.SetBounds(330, 22, 88, 30);
            getBtn.FlatStyle = FlatStyle.Flat; getBtn.FlatAppearance.BorderSize = 0;
            getBtn.BackColor = Ui.Amber; getBtn.ForeColor = Color.White;
            getBtn.Click += delegate
            {
                // The code is copied before the mail client is launched, so it is on the clipboard
                // even if launching fails.
                Clipboard.SetText(machineEdit.Text);
                try
                {
                    // EscapeDataString percent-encodes the Chinese subject and the newlines in the
                    // body so that they survive inside the mailto URI.
                    string url = "mailto:support@cleaner.example"
                        + "?subject=" + Uri.EscapeDataString("撷光本地清免费注册码申请")
                        + "&body=" + Uri.EscapeDataString("您好，请为我发放免费的年度注册码。\n\n本机机器码（已复制，可直接粘贴）：\n" + machineEdit.Text);
                    // Process.Start hands the mailto URI to the registered mail handler; any
                    // failure is swallowed, and the message below is shown either way with a
                    // manual fallback.
                    System.Diagnostics.Process.Start(url);
                }
                catch
                {
                }
                MessageBox.Show("已打开邮件程序，并自动填好收件人和主题。\n请粘贴机器码后点发送即可（机器码已复制）。\n\n如未弹出邮件窗口，请手动发送到：support@cleaner.example", "免费领码", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            gm.Controls.Add(getBtn);

            GroupBox ga = new GroupBox();
            ga.Text = " 输入注册码激活 "; ga.SetBounds(16, 180, 528, 112);
            Controls.Add(ga);
            Label hint = new Label();
            hint.Text = "本软件免费，注册码每年免费领取一次（有效期在注册码中标注，到期前可免费续领）。\n免费获取：复制机器码 → 发邮件至 support@cleaner.example → 收到注册码后粘贴激活。";
            hint.SetBounds(16, 8, 496, 34); hint.ForeColor = Ui.Dim;
            ga.Controls.Add(hint);
            keyEdit = new TextBox();
            keyEdit.SetBounds(16, 50, 380, 28);
            keyEdit.BackColor = Ui.Card; keyEdit.ForeColor = Ui.Fg;
            keyEdit.BorderStyle = BorderStyle.FixedSingle;
            // Key entry is open when not activated or when the license has expired; an activated
            // state with null info leaves it disabled.
            keyEdit.Enabled = !act || (info != null && info.Expired);
            ga.Controls.Add(keyEdit);
            Button actBtn = new Button();
            actBtn.Text = "激活"; actBtn.SetBounds(404, 46, 108, 34);
            actBtn.FlatStyle = FlatStyle.Flat; actBtn.FlatAppearance.BorderSize = 0;
            actBtn.BackColor = Ui.Green; actBtn.ForeColor = Color.White;
            actBtn.Enabled = !act || (info != null && info.Expired);
            actBtn.Click += DoActivate;
            ga.Controls.Add(actBtn);

            // When activated, the generic hint is replaced with an expiry notice; a null info
            // shows "—" in place of the date.
            if (act)
            {
                hint.Text = info != null && info.Expired
                    ? "免费注册已于 " + info.ExpireDate.ToString("yyyy-MM-dd") + " 到期。\n输入新的免费注册码即可续期。"
                    : "本机已激活，有效期至 " + (info != null ? info.ExpireDate.ToString("yyyy-MM-dd") : "—") + "（免费软件，到期后免费续期）。";
            }

            Button closeBtn = new Button();
            closeBtn.Text = "关闭"; closeBtn.SetBounds(440, 300, 104, 30);
            closeBtn.FlatStyle = FlatStyle.Flat; closeBtn.FlatAppearance.BorderSize = 1;
            closeBtn.FlatAppearance.BorderColor = Ui.Track;
            closeBtn.BackColor = Ui.Card;
            closeBtn.ForeColor = Ui.Fg;
            closeBtn.Click += delegate { Close(); };
            Controls.Add(closeBtn);
        }

        /// <summary>
        /// Trims the pasted key and refuses an empty one before calling SeriesAuth. On success it
        /// shows Activate's message and closes; on failure the dialog stays open so the key can be
        /// corrected.
        /// </summary>
        private void DoActivate(object sender, EventArgs e)
        {
            string txt = keyEdit.Text.Trim();
            if (txt.Length == 0) { MessageBox.Show("请先粘贴注册码。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            bool ok;
            string msg = SeriesAuth.Activate(txt, out ok);
            if (ok) { MessageBox.Show(msg, "激活成功", MessageBoxButtons.OK, MessageBoxIcon.Information); Close(); }
            else MessageBox.Show(msg, "激活失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>【关于对话框】。</summary>
    class AboutForm : Form
    {
        /// <summary>
        /// A fixed-size dialog whose single large label carries the product, agreement and
        /// component text, with a close button below it.
        /// </summary>
        public AboutForm()
        {
            Text = "关于";
            ClientSize = new Size(560, 470);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Ui.Bg; ForeColor = Ui.Fg;
            Font = new Font("Microsoft YaHei UI", 9.0f);

            Label lbl = new Label();
            lbl.SetBounds(24, 16, 512, 390);
            lbl.ForeColor = Ui.Fg;
            lbl.Text =
                "valmera · 本地清 W-V4.3.1（S001）\n\n" +
                "撷光系列软件 © 2026 版权所有\n\n" +
                "撷繁就简，向光而行 — 让事简单，不出域不泄密\n\n" +
                "─────────────────────\n" +
                "用户使用协议\n\n" +
                "本软件仅限个人合法合规使用，禁止用于侵犯他人知识产权、非法搬运、破解等违规用途；禁止对软件进行反向工程、破解注册机制；使用本软件产生的后果由用户自行承担。\n\n" +
                "本软件为本地离线运行工具，所有文件处理全程不联网、不上传。\n\n" +
                "─────────────────────\n" +
                "开源组件声明\n\n" +
                "本软件为 C#/.NET 原生实现，零第三方依赖；\n运行环境为 Windows 10/11 系统自带的 .NET Framework 4.8（微软）。\n\n" +
                "─────────────────────\n" +
                "联系反馈：support@cleaner.example";
            Controls.Add(lbl);

            Button closeBtn = new Button();
            closeBtn.Text = "关闭";
            closeBtn.SetBounds(440, 424, 104, 30);
            closeBtn.FlatStyle = FlatStyle.Flat; closeBtn.FlatAppearance.BorderSize = 1;
            closeBtn.FlatAppearance.BorderColor = Ui.Track;
            closeBtn.BackColor = Ui.Card;
            closeBtn.ForeColor = Ui.Fg;
            closeBtn.Click += delegate { Close(); };
            Controls.Add(closeBtn);
        }
    }
}
