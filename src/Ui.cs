/*
 * Holds the shared dark colour scheme as static read-only colours: a near-black background, a
 * slightly lighter card shade, light and dimmed text, an accent, status colours, and a palette.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PureCleaner {
    internal static class Ui {
        internal static readonly Color Bg = Color.FromArgb(16, 18, 26);
        internal static readonly Color Card = Color.FromArgb(24, 28, 40);
        internal static readonly Color Fg = Color.FromArgb(232, 232, 240);
        internal static readonly Color Dim = Color.FromArgb(140, 146, 164);
        internal static readonly Color Accent = Color.FromArgb(59, 130, 246);
        internal static readonly Color Green = Color.FromArgb(34, 197, 94);
        internal static readonly Color Amber = Color.FromArgb(245, 158, 11);
        internal static readonly Color Red = Color.FromArgb(239, 68, 68);
        /// <summary>
        /// A muted shade, lighter than Card.
        /// </summary>
        internal static readonly Color Track = Color.FromArgb(48, 54, 74);
        /// <summary>
        /// Nine entries, and the first four equal Accent, Green, Amber and Red, in that order.
        /// </summary>
        internal static readonly Color[] Palette = {
            Color.FromArgb(59, 130, 246),  Color.FromArgb(34, 197, 94),
            Color.FromArgb(245, 158, 11),  Color.FromArgb(239, 68, 68),
            Color.FromArgb(139, 92, 246),  Color.FromArgb(6, 182, 212),
            Color.FromArgb(236, 72, 153),  Color.FromArgb(132, 204, 22),
            Color.FromArgb(249, 115, 22)
        };
    }
}
