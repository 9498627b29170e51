/*
 * Draws the polyline being edited as an overlay and finds which segment lies under the cursor.
 * Every segment is drawn thin and dim. The active segment, or the hovered one when none is active,
 * is drawn thick in the accent colour. The preview is drawn over it, with a distance label beside
 * the moved segment. The public properties are shared state: the mouse callback writes them, and
 * the command reads PreviewPolyline when it finishes. Hit testing works in screen pixels, so
 * picking feels the same at any zoom.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using InsightDraw.Core;

namespace InsightDraw.Commands
{
    public class SegmentSlideConduit : DisplayConduit
    {
        /// <summary>
        /// -1 means no segment. When highlighting, ActiveSegment wins over HoveredSegment.
        /// </summary>
        public int ActiveSegment { get; set; } = -1;
        public int HoveredSegment { get; set; } = -1;
        public Polyline SourcePolyline { get; set; }
        public Polyline PreviewPolyline { get; set; }
        public double SlideDistance { get; set; }

        private const int HandleR = 7;

        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (SourcePolyline == null) return;
            var dp = e.Display;
            var vp = e.Viewport;

            // Draw all segments as thin lines
            for (int i = 0; i < SourcePolyline.SegmentCount; i++)
                dp.DrawLine(SourcePolyline.SegmentAt(i), InsightDrawColors.Dim, 1);

            // Highlight hovered segment
            int showSeg = ActiveSegment >= 0 ? ActiveSegment : HoveredSegment;
            // The index is checked against the current segment count before SegmentAt is called.
            if (showSeg >= 0 && showSeg < SourcePolyline.SegmentCount)
                dp.DrawLine(SourcePolyline.SegmentAt(showSeg), InsightDrawColors.Accent, 3);

            // Draw preview polyline
            if (PreviewPolyline != null && PreviewPolyline.Count > 1)
                dp.DrawPolyline(PreviewPolyline, InsightDrawColors.Accent, 2);

            // Show slide distance readout
            if (ActiveSegment >= 0 && SlideDistance > 0.001)
            {
                // The preview has the same vertex count as the source, so the pair at
                // ActiveSegment and ActiveSegment + 1 is the moved segment, and the label follows
                // it.
                var seg = PreviewPolyline != null
                    ? new Line(PreviewPolyline[ActiveSegment], PreviewPolyline[ActiveSegment + 1])
                    : SourcePolyline.SegmentAt(ActiveSegment);
                var mid = seg.PointAt(0.5);
                var sp = vp.WorldToClient(mid);
                dp.Draw2dText($"Slide: {SlideDistance:F2}", InsightDrawColors.Accent,
                    new Point2d(sp.X + 14, sp.Y - 10), false, 14);
            }
        }

        /// <summary>
        /// Returns the index of the segment closest to the cursor on screen, or -1 when there is no
        /// source or nothing lies closer than tol pixels. Example with tol 14: screen distances 20,
        /// 9 and 12 give segment 1.
        /// </summary>
        public int HitTestSegment(Point2d screenPt, RhinoViewport vp, double tol = 14)
        {
            if (SourcePolyline == null) return -1;
            int best = -1;
            // Starting at tol means only segments strictly closer than tol can be chosen.
            double bestD = tol;
            for (int i = 0; i < SourcePolyline.SegmentCount; i++)
            {
                var seg = SourcePolyline.SegmentAt(i);
                // The segment's nearest point on screen, so it is hit along its whole length at any
                // zoom. Because the comparison is strict, on a tie the earlier segment wins.
                Point2d a = vp.WorldToClient(seg.From), b = vp.WorldToClient(seg.To);
                var onScreen = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0));
                var cursor = new Point3d(screenPt.X, screenPt.Y, 0);
                // Clamping t to 0..1 measures to the nearest endpoint when the cursor lies past a
                // segment's end. A raw t of -0.3 becomes 0, for example.
                double t = Math.Max(0, Math.Min(1, onScreen.ClosestParameter(cursor)));
                double d = onScreen.PointAt(t).DistanceTo(cursor);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }
    }
}
