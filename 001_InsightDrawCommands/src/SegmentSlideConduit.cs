using System;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using InsightDraw.Core;

namespace InsightDraw.Commands
{
    public class SegmentSlideConduit : DisplayConduit
    {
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
            if (showSeg >= 0 && showSeg < SourcePolyline.SegmentCount)
                dp.DrawLine(SourcePolyline.SegmentAt(showSeg), InsightDrawColors.Accent, 3);

            // Draw preview polyline
            if (PreviewPolyline != null && PreviewPolyline.Count > 1)
                dp.DrawPolyline(PreviewPolyline, InsightDrawColors.Accent, 2);

            // Show slide distance readout
            if (ActiveSegment >= 0 && SlideDistance > 0.001)
            {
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
        /// Returns the segment nearest the cursor in screen pixels, or -1 if nothing lies within
        /// tol.
        /// </summary>
        public int HitTestSegment(Point2d screenPt, RhinoViewport vp, double tol = 14)
        {
            if (SourcePolyline == null) return -1;
            int best = -1;
            // Starting at tol means anything farther than 14 pixels is never picked.
            double bestD = tol;
            for (int i = 0; i < SourcePolyline.SegmentCount; i++)
            {
                var seg = SourcePolyline.SegmentAt(i);
                // Samples 11 points per segment (t = 0, 0.1, ..., 1). Because the comparison is
                // strict, on a tie the earlier segment wins.
                for (int k = 0; k <= 10; k++)
                {
                    double t = k / 10.0;
                    var wp = seg.PointAt(t);
                    var sp = vp.WorldToClient(wp);
                    double d = Math.Sqrt((sp.X - screenPt.X) * (sp.X - screenPt.X) +
                                         (sp.Y - screenPt.Y) * (sp.Y - screenPt.Y));
                    if (d < bestD) { bestD = d; best = i; }
                }
            }
            return best;
        }
    }
}
