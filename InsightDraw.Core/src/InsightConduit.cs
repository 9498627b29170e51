/*
 * Queues curves, text labels and point markers in three lists and draws them in the viewport
 * overlay on every redraw: curves first, then labels, then points. The Add methods only queue
 * entries, and entries stay until ClearDrawables empties all three lists. WidgetBase creates one
 * conduit per command run and enables it before setup; when the run ends it disables the conduit
 * and clears it.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace InsightDraw.Core
{
    /// <summary>
    /// DisplayConduit for Insight Draw overlays.
    /// Instantiated by WidgetBase.
    /// </summary>
    public class InsightConduit : DisplayConduit
    {
        private readonly List<(Curve curve, Color color, int thickness)> _curves
            = new List<(Curve, Color, int)>();
        private readonly List<(string text, Point3d position, Color color)> _labels
            = new List<(string, Point3d, Color)>();
        private readonly List<(Point3d point, Color color, int size)> _points
            = new List<(Point3d, Color, int)>();

        public void AddCurve(Curve curve, Color color, int thickness = 2)
            => _curves.Add((curve, color, thickness));

        /// <summary>Flat text label at a world position (offset to screen upper-right of point).</summary>
        public void AddLabel(string text, Point3d position, Color color)
            => _labels.Add((text, position, color));

        /// <summary>World-space point marker.</summary>
        public void AddPoint(Point3d point, Color color, int size = 6)
            => _points.Add((point, color, size));

        public void ClearDrawables()
        {
            _curves.Clear();
            _labels.Clear();
            _points.Clear();
        }

        protected override void DrawOverlay(DrawEventArgs e)
        {
            foreach (var (crv, col, thick) in _curves)
                e.Display.DrawCurve(crv, col, thick);

            // Draw2dText: screen-space, fixed pixel size, always readable regardless of zoom
            foreach (var (text, pos, col) in _labels)
            {
                var sp = e.Viewport.WorldToClient(pos);
                // WorldToClient gives pixel coordinates with Y growing downward, so adding 22 to X
                // and subtracting 22 from Y moves the text up and to the right. For example, a
                // point at client (100, 200) places 14-size text at (122, 178).
                e.Display.Draw2dText(text, col, new Point2d(sp.X + 22, sp.Y - 22), false, 14);
            }

            foreach (var (pt, col, sz) in _points)
                e.Display.DrawPoint(pt, PointStyle.RoundControlPoint, sz, col);
        }
    }
}
