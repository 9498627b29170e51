/*
 * Shared overlay colors. FromArgb takes alpha first, so Accent and Active are opaque, Dim at 100
 * is partly see-through, and Label and HandleWhite at 220 are nearly opaque.
 */
using System.Drawing;

namespace InsightDraw.Core
{
    public static class InsightDrawColors
    {
        public static readonly Color Accent    = Color.FromArgb(255, 220,  60, 100); // pink-red brand accent
        public static readonly Color Dim       = Color.FromArgb(100, 160, 160, 160);
        public static readonly Color Active    = Color.FromArgb(255,  30, 160, 255); // vivid blue target
        public static readonly Color Label     = Color.FromArgb(220,  40,  40,  40);
        public static readonly Color HandleWhite = Color.FromArgb(220, 255, 255, 255);
    }
}
