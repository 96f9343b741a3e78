/*
 * Draws a circular gauge on each paint from the public fields: a centred title, a 270° ring track,
 * a filled or segmented arc, a needle at the clamped Value, and three centred text lines. OnPaint
 * reads every field fresh and keeps no state between paints, so a change shows only after the
 * control is repainted. When SegmentMode is on and the positive Segment sizes add up to more than
 * zero, the ring is split into coloured arcs by share and progress moves to a thin inner arc.
 * Otherwise the ring fills up to Value in a level or accent colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PureCleaner
{
    /// <summary>
    /// 环形仪表：标题 + 270° 圆环 + 表针 + 中心三行文字。SegmentMode 时圆环按各段 Size 占比着色
    /// （垃圾分布），Value 仍以表针显示清理进度。属性由 MainForm 设置后自行 Invalidate。
    /// </summary>
    internal class GaugeControl : Control
    {
        /// <summary>
        /// One slice of the segmented ring; only entries with Size above zero are counted or drawn,
        /// and they are laid out in list order.
        /// </summary>
        internal class Seg
        {
            internal string Name;
            internal long Size;
            internal Color Color;
        }

        /// <summary>
        /// GDI+ measures angles clockwise from the positive x axis with y pointing down, so 135° is
        /// lower left and the 270° sweep ends at 45°, lower right, leaving the gap at the bottom.
        /// </summary>
        private const float StartAngle = 135f;
        private const float SweepAngle = 270f;

        internal string Title = "";
        /// <summary>0–100; values outside are drawn clamped.</summary>
        internal double Value;
        /// <summary>
        /// When set, the plain filled arc and the default centre colour follow LevelColor instead
        /// of Ui.Accent and Ui.Fg.
        /// </summary>
        internal bool AutoColor;
        internal string CenterBig = "";
        internal string CenterSub1 = "";
        internal string CenterSub2 = "";
        /// <summary>Color.Empty means the default: the AutoColor colour, else Ui.Fg.</summary>
        internal Color CenterColor = Color.Empty;
        internal bool SegmentMode;
        internal List<Seg> Segments = new List<Seg>();

        public GaugeControl()
        {
            // Painting goes through OnPaint into a double buffer, and ResizeRedraw repaints on
            // every size change because the ring geometry is derived from Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Bg;
            ForeColor = Ui.Fg;
        }

        /// <summary>Same thresholds as ProcessMonitorControl and MainForm.AnimTick.</summary>
        private static Color LevelColor(double v)
        {
            // Three bands: below 55 green, 55 up to below 78 amber, 78 and above red; for example
            // 54.9 is green and 78 is red.
            return v < 55 ? Ui.Green : (v < 78 ? Ui.Amber : Ui.Red);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Clamping once keeps the arcs and needle inside the sweep: Value 120 draws as 100,
            // and −5 draws as 0, with no arc and the needle at the start.
            double v = Math.Max(0, Math.Min(100, Value));
            Color level = AutoColor ? LevelColor(v) : Ui.Accent;

            using (Font titleFont = new Font(this.Font.FontFamily, 11f, FontStyle.Bold))
            using (SolidBrush titleBrush = new SolidBrush(Ui.Fg))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                g.DrawString(Title ?? "", titleFont, titleBrush, new RectangleF(0, 4, Width, 24), sf);
            }

            // 圆环区域：标题下方的正方形
            const float thick = 16f;
            float top = 32f;
            // The ring square fits the narrower of the width and the height below the title, minus
            // the pen thickness and an 8px margin; a 200×260 control gives min(200, 228) − 24 =
            // 176.
            float size = Math.Min(Width, Height - top) - thick - 8f;
            // Too small to draw a usable ring; the title has already been painted.
            if (size < 10) { return; }
            // Pens are centred on the arc path, so the square is moved down by half the thickness
            // to keep the stroke clear of the title band.
            RectangleF ring = new RectangleF((Width - size) / 2f, top + thick / 2f, size, size);
            PointF c = new PointF(ring.X + size / 2f, ring.Y + size / 2f);
            float r = size / 2f;

            using (Pen track = new Pen(Ui.Track, thick))
            {
                g.DrawArc(track, ring, StartAngle, SweepAngle);
            }

            long total = 0;
            if (SegmentMode)
            {
                // Only positive sizes count toward the total. With SegmentMode off, or with no
                // positive segment, total stays 0 and the plain arc branch below runs instead.
                foreach (Seg s in Segments) { if (s.Size > 0) { total += s.Size; } }
            }
            if (total > 0)
            {
                // 分割环：每段按其 Size 占总量的比例着色
                float a = StartAngle;
                foreach (Seg s in Segments)
                {
                    if (s.Size <= 0) { continue; }
                    // Each slice gets its share of 270°; sizes 300 and 100 give 202.5° and 67.5°.
                    float sw = (float)(SweepAngle * (double)s.Size / total);
                    using (Pen p = new Pen(s.Color, thick))
                    {
                        // A tiny share is still drawn at least 0.5° wide so it stays visible,
                        // while the next start angle advances only by the true share.
                        g.DrawArc(p, ring, a, Math.Max(sw, 0.5f));
                    }
                    a += sw;
                }
                // 清理进度：内侧细环
                if (v > 0)
                {
                    // Inflating by −thick shrinks each side by thick, placing the 3px progress arc
                    // inside the segment ring.
                    RectangleF inner = RectangleF.Inflate(ring, -thick, -thick);
                    using (Pen p = new Pen(Ui.Fg, 3f))
                    {
                        g.DrawArc(p, inner, StartAngle, (float)(SweepAngle * v / 100.0));
                    }
                }
            }
            else if (v > 0)
            {
                using (Pen p = new Pen(level, thick))
                {
                    g.DrawArc(p, ring, StartAngle, (float)(SweepAngle * v / 100.0));
                }
            }

            // 表针：从内圈指向圆环上的当前值
            double ang = (StartAngle + SweepAngle * v / 100.0) * Math.PI / 180.0;
            // Converts to radians for the current value; v = 50 gives 135 + 135 = 270°, straight
            // up, where cos is 0 and sin is −1.
            float cos = (float)Math.Cos(ang), sin = (float)Math.Sin(ang);
            using (Pen needle = new Pen(Ui.Fg, 3f))
            {
                needle.StartCap = LineCap.Round;
                needle.EndCap = LineCap.Round;
                // r is the radius of the ring's centre line, so the needle starts at r − thick −
                // 18, well inside the ring, and ends at r + thick/2, the ring's outer edge.
                g.DrawLine(needle, c.X + cos * (r - thick - 18f), c.Y + sin * (r - thick - 18f), c.X + cos * (r + thick / 2f), c.Y + sin * (r + thick / 2f));
            }

            Color bigColor = CenterColor != Color.Empty ? CenterColor : (AutoColor ? level : Ui.Fg);
            using (Font bigFont = new Font(this.Font.FontFamily, 20f, FontStyle.Bold))
            using (Font subFont = new Font(this.Font.FontFamily, 8.5f))
            using (SolidBrush bigBrush = new SolidBrush(bigColor))
            using (SolidBrush subBrush = new SolidBrush(Ui.Dim))
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                sf.LineAlignment = StringAlignment.Center;
                // The text boxes span the ring diameter: the big line runs from 34px above the
                // centre to 6px below, and the two subtitles sit in 18px bands starting 8px and
                // 26px below.
                g.DrawString(CenterBig ?? "", bigFont, bigBrush, new RectangleF(c.X - r, c.Y - 34, 2 * r, 40), sf);
                g.DrawString(CenterSub1 ?? "", subFont, subBrush, new RectangleF(c.X - r, c.Y + 8, 2 * r, 18), sf);
                g.DrawString(CenterSub2 ?? "", subFont, subBrush, new RectangleF(c.X - r, c.Y + 26, 2 * r, 18), sf);
            }
        }
    }
}
