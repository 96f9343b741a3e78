/*
 * Shows a scrollable column of category checkboxes with one action button placed between the first
 * four and the rest. Each checkbox's position in boxes is its index, and that index is what
 * CheckedIndices reports and SetChecked accepts. The caller adds items in order and calls
 * CreateActionButton, and can lock the boxes with SetItemsEnabled.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PureCleaner
{
    internal class CategoryListPanel : Panel
    {
        internal Button ActionButton;
        /// <summary>
        /// Kept in the order AddItem was called, so a box's list index is the category number used
        /// by CheckedIndices and SetChecked.
        /// </summary>
        private List<CheckBox> boxes = new List<CheckBox>();

        public CategoryListPanel()
        {
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Card;
            ForeColor = Ui.Fg;
            BorderStyle = BorderStyle.FixedSingle;
            // 17 个类别排到 y = 436，超出面板高度：滚动才能看到并取消勾选后面的类别
            AutoScroll = true;
        }

        internal void AddItem(string name, string tipText, ToolTip tipProvider)
        {
            CheckBox cb = new CheckBox();
            cb.Text = name;
            // Every category starts selected; the caller unchecks through SetChecked or the user
            // does.
            cb.Checked = true;
            cb.AutoSize = false;
            cb.ForeColor = Ui.Fg;
            cb.BackColor = Color.Transparent;
            cb.Font = new Font(this.Font.FontFamily, 9f);
            int idx = boxes.Count;
            // The first four rows sit at y 6, 30, 54 and 78, and the fifth jumps to 148, which
            // leaves room for the action button at y 106 to 140; the seventh box (idx 6) lands at
            // 148 + 2 * 24 = 196.
            int y = idx < 4 ? 6 + idx * 24 : 148 + (idx - 4) * 24;
            cb.SetBounds(8, y, this.Width - 16, 22);
            tipProvider.SetToolTip(cb, tipText);
            Controls.Add(cb);
            boxes.Add(cb);
        }

        internal void CreateActionButton()
        {
            ActionButton = new Button();
            ActionButton.Text = "开始扫描";
            // Placed in the gap AddItem leaves after the fourth checkbox, so it does not overlap
            // any box.
            ActionButton.SetBounds(12, 106, this.Width - 24, 34);
            ActionButton.FlatStyle = FlatStyle.Flat;
            ActionButton.FlatAppearance.BorderSize = 0;
            ActionButton.BackColor = Ui.Accent;
            ActionButton.ForeColor = Color.White;
            ActionButton.Font = new Font(this.Font.FontFamily, 9.5f, FontStyle.Bold);
            ActionButton.Cursor = Cursors.Hand;
            Controls.Add(ActionButton);
        }

        /// <summary>
        /// Returns box positions in ascending order, and an empty array when nothing is checked.
        /// </summary>
        internal int[] CheckedIndices()
        {
            List<int> list = new List<int>();
            for (int i = 0; i < boxes.Count; i++)
            {
                if (boxes[i].Checked) { list.Add(i); }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Leaves exactly the listed boxes checked; boxes not in the list are unchecked. Indices
        /// out of range are ignored, and null does nothing.
        /// </summary>
        internal void SetChecked(int[] idxs)
        {
            if (idxs == null) { return; }
            foreach (CheckBox cb in boxes) { cb.Checked = false; }
            foreach (int i in idxs)
            {
                if (i >= 0 && i < boxes.Count)
                {
                    boxes[i].Checked = true;
                }
            }
        }

        /// <summary>
        /// Only the checkboxes change, and ActionButton keeps its own state.
        /// </summary>
        internal void SetItemsEnabled(bool enabled)
        {
            foreach (CheckBox cb in boxes)
            {
                cb.Enabled = enabled;
            }
        }
    }
}
