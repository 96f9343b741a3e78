/*
 * Side panel with a clickable bold heading that opens AboutForm as a modal dialog, and a static
 * text label below it. Both labels use fixed positions inside the panel.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PureCleaner
{
    /// <summary>右侧宣传区：系列名 + 口号 + 联系邮箱；点击标题打开「关于」。完全离线，无链接、无图片。</summary>
    internal class PromoPanel : Panel
    {
        public PromoPanel()
        {
            BackColor = Ui.Card;
            ForeColor = Ui.Fg;

            Label head = new Label();
            head.Text = "晨曦系列·更多工具";
            head.SetBounds(12, 24, 176, 28);
            head.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            head.ForeColor = Ui.Fg;
            head.Cursor = Cursors.Hand;
            head.Click += delegate
            {
                // FindForm supplies the panel's containing form as owner, and the using block
                // disposes the dialog once it closes.
                using (var af = new AboutForm()) af.ShowDialog(FindForm());
            };
            Controls.Add(head);

            Label body = new Label();
            body.Text = "撷繁就简，向光而行 — 让事简单，不出域不泄密\n\n联系反馈：\nsupport@cleaner.example";
            body.SetBounds(12, 60, 176, 120);
            body.Font = new Font("Microsoft YaHei UI", 9f);
            body.ForeColor = Ui.Dim;
            Controls.Add(body);
        }
    }
}
