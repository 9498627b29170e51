/*
 * Draws the preview for an interactive corner fillet: source polylines dimmed, any preview
 * polylines and curves highlighted, and a handle on each eligible corner. For corners with a
 * radius, it also draws the arc centre as an X, a dashed arrow from that centre, and a radius
 * label. All state is set from outside through the public lists. Corners is indexed in step with
 * CornerPolylineIndex, which names each corner's polyline, and ActiveHandle and SelectedHandles
 * hold corner indexes. HitTest maps a screen point back to a corner index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using InsightDraw.Core;

namespace InsightDraw.Commands
{
    public class FilletConduit : DisplayConduit
    {
        public List<Polyline> Polylines { get; set; }
        public List<CornerState> Corners { get; set; }
        public List<Curve> PreviewCurves { get; set; }
        /// <summary>
        /// For each corner index, gives the index into Polylines of the polyline holding that
        /// corner; ComputeArcCentre relies on it matching Corners entry for entry.
        /// </summary>
        public List<int> CornerPolylineIndex { get; set; }
        public List<Polyline> PreviewPolylines { get; set; }
        /// <summary>
        /// -1 means no corner is active.
        /// </summary>
        public int ActiveHandle { get; set; } = -1;
        /// <summary>
        /// Selected corners get a thicker outline but keep the same color as unselected ones.
        /// </summary>
        public HashSet<int> SelectedHandles { get; set; } = new HashSet<int>();

        private static readonly Color ColDim     = InsightDrawColors.Dim;
        private static readonly Color ColPreview = InsightDrawColors.Accent;
        private static readonly Color ColActive  = InsightDrawColors.Active;
        private static readonly Color ColLabel   = InsightDrawColors.Label;
        /// <summary>
        /// HandleR and CrossSize are in screen pixels; DashOn and DashOff are the pixel lengths of
        /// each dash and gap.
        /// </summary>
        private const int HandleR = 7;
        private const int CrossSize = 6;
        private const float DashOn = 6f, DashOff = 4f;

        protected override void DrawOverlay(DrawEventArgs e)
        {
            // Draws nothing until both lists are assigned; the preview lists are optional.
            if (Polylines == null || Corners == null) return;

            var display = e.Display;
            var vp = e.Viewport;

            foreach (var pl in Polylines)
                for (int i = 0; i < pl.SegmentCount; i++)
                    display.DrawLine(pl.SegmentAt(i), ColDim, 1);

            if (PreviewPolylines != null)
                foreach (var pl in PreviewPolylines)
                    display.DrawPolyline(pl, ColPreview, 2);
            if (PreviewCurves != null)
                foreach (var c in PreviewCurves)
                    display.DrawCurve(c, ColPreview, 2);

            for (int i = 0; i < Corners.Count; i++)
            {
                var c = Corners[i];
                // Ineligible corners get no handle and no radius display, and HitTest skips them
                // too.
                if (!c.IsEligible) continue;

                bool isActive = i == ActiveHandle;
                var sc = vp.WorldToClient(c.Position);
                int cx = (int)sc.X, cy = (int)sc.Y;

                bool isSel = SelectedHandles.Contains(i);
                var col = isActive ? ColActive : Color.FromArgb(220, 20, 20, 20);
                int filThick = (isSel || isActive) ? 2 : 1;

                int segs = 24;
                for (int s = 0; s < segs; s++)
                {
                    double a0 = s * 2 * Math.PI / segs, a1 = (s + 1) * 2 * Math.PI / segs;
                    display.Draw2dLine(
                        new System.Drawing.Point(cx + (int)(HandleR * Math.Cos(a0)), cy + (int)(HandleR * Math.Sin(a0))),
                        new System.Drawing.Point(cx + (int)(HandleR * Math.Cos(a1)), cy + (int)(HandleR * Math.Sin(a1))),
                        col, filThick);
                }

                int dr = 2;
                for (int s = 0; s < segs; s++)
                {
                    double a0 = s * 2 * Math.PI / segs, a1 = (s + 1) * 2 * Math.PI / segs;
                    display.Draw2dLine(
                        new System.Drawing.Point(cx + (int)(dr * Math.Cos(a0)), cy + (int)(dr * Math.Sin(a0))),
                        new System.Drawing.Point(cx + (int)(dr * Math.Cos(a1)), cy + (int)(dr * Math.Sin(a1))),
                        col, 2);
                }

                // The centre, arrow and label are drawn only for radii above 0.001. An invalid
                // centre, such as at a straight run or an open end, suppresses all three.
                if (c.Radius > 0.001)
                {
                    var arcCentre = ComputeArcCentre(c, i);
                    if (arcCentre.IsValid)
                    {
                        var csc = vp.WorldToClient(arcCentre);
                        int ccx = (int)csc.X, ccy = (int)csc.Y;

                        DrawX(display, ccx, ccy, CrossSize, isActive ? ColActive : ColLabel);

                        var toCorner = c.Position - arcCentre;
                        // The arrow ends one radius from the centre toward the corner, which is
                        // where the fillet arc crosses the bisector. Unitize fails on a zero
                        // vector, and in that case the arrow is skipped.
                        if (toCorner.Unitize())
                        {
                            var arcPtProj = arcCentre + toCorner * c.Radius;
                            DrawDashedLine(display, vp, arcCentre, arcPtProj, isActive ? ColActive : ColLabel);
                        }

                        // The label is anchored halfway between the centre and the corner.
                        var mid = new Point3d(
                            (arcCentre.X + c.Position.X) * 0.5, (arcCentre.Y + c.Position.Y) * 0.5, (arcCentre.Z + c.Position.Z) * 0.5);
                        var msc = vp.WorldToClient(mid);
                        display.Draw2dText($"Radius: {c.Radius:F2}", isActive ? ColActive : ColLabel,
                            new Point2d(msc.X + 8, msc.Y - 8), false, 11);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index of the nearest eligible corner strictly within tol pixels, or -1 if
        /// there is none; on ties the lower index wins.
        /// </summary>
        public int HitTest(Point2d screenPt, RhinoViewport vp, double tol = 14)
        {
            if (Corners == null) return -1;
            int best = -1;
            double bestD = tol;
            for (int i = 0; i < Corners.Count; i++)
            {
                if (!Corners[i].IsEligible) continue;
                var sc = vp.WorldToClient(Corners[i].Position);
                double d = Math.Sqrt((sc.X - screenPt.X) * (sc.X - screenPt.X) + (sc.Y - screenPt.Y) * (sc.Y - screenPt.Y));
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Finds the vertex nearest the corner and its two neighbours, then places the centre along
        /// the angle bisector at r / sin(half angle). For a right-angle corner with legs along +X
        /// and +Y, the dot product is 0 and the half angle is 45°. A radius of 2 then puts the
        /// centre 2 / 0.7071 ≈ 2.83 out, at (2, 2) relative to the corner.
        /// </summary>
        private Point3d ComputeArcCentre(CornerState c, int idx)
        {
            if (Polylines == null || CornerPolylineIndex == null) return Point3d.Unset;
            var pl = Polylines[CornerPolylineIndex[idx]];
            bool isClosed = pl.IsClosed;
            // A closed polyline repeats its first point at the end, so wrapping uses Count-1
            // distinct vertices; for example, vertex 0 gets neighbours n-1 and 1.
            int n = isClosed ? pl.Count - 1 : pl.Count;

            int bestI = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < pl.Count; i++)
            {
                double d = pl[i].DistanceTo(c.Position);
                if (d < bestDist) { bestDist = d; bestI = i; }
            }
            if (bestI < 0) return Point3d.Unset;

            int li = isClosed ? ((bestI - 1 + n) % n) : (bestI - 1);
            int ri = isClosed ? ((bestI + 1) % n)     : (bestI + 1);
            // On an open polyline, the first and last vertices have only one neighbour, so no
            // centre exists there.
            if (li < 0 || ri >= pl.Count) return Point3d.Unset;

            var u1 = pl[li] - c.Position; u1.Unitize();
            var u2 = pl[ri] - c.Position; u2.Unitize();

            var bisec = u1 + u2;
            // Opposite unit vectors, as on a straight run, sum to zero and fail to unitize.
            if (!bisec.Unitize()) return Point3d.Unset;

            // The clamp keeps rounding from pushing the dot product outside [-1, 1], where Acos
            // returns NaN.
            double dot = u1 * u2; dot = Math.Max(-1, Math.Min(1, dot));
            double halfAngle = Math.Acos(dot) / 2.0;
            if (halfAngle < 1e-6) return Point3d.Unset;
            double centreDist = c.Radius / Math.Sin(halfAngle);
            return c.Position + bisec * centreDist;
        }

        private static void DrawX(DisplayPipeline display, int cx, int cy, int size, Color col)
        {
            display.Draw2dLine(new System.Drawing.Point(cx - size, cy - size), new System.Drawing.Point(cx + size, cy + size), col, 2);
            display.Draw2dLine(new System.Drawing.Point(cx - size, cy + size), new System.Drawing.Point(cx + size, cy - size), col, 2);
        }

        /// <summary>
        /// Walks the segment in client pixels, alternating 6 pixels drawn and 4 skipped, and clips
        /// the last piece. For example, a 15-pixel segment draws 0–6 and 10–15. Segments shorter
        /// than a pixel draw nothing, arrowhead included.
        /// </summary>
        private static void DrawDashedLine(DisplayPipeline display, RhinoViewport vp, Point3d from, Point3d to, Color col)
        {
            var f = vp.WorldToClient(from);
            var t = vp.WorldToClient(to);
            double dx = t.X - f.X, dy = t.Y - f.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) return;
            double ux = dx / len, uy = dy / len;
            double pos = 0; bool drawing = true;
            while (pos < len)
            {
                double step = drawing ? DashOn : DashOff;
                double end = Math.Min(pos + step, len);
                if (drawing)
                    display.Draw2dLine(
                        new System.Drawing.Point((int)(f.X + ux * pos), (int)(f.Y + uy * pos)),
                        new System.Drawing.Point((int)(f.X + ux * end), (int)(f.Y + uy * end)), col, 1);
                pos = end; drawing = !drawing;
            }

            // Arrow head at tip
            double angle = Math.Atan2(uy, ux);
            int tx = (int)t.X, ty = (int)t.Y;
            int al = 11; double aa = 0.4;
            display.Draw2dLine(new System.Drawing.Point(tx, ty),
                new System.Drawing.Point(tx - (int)(al * Math.Cos(angle - aa)), ty - (int)(al * Math.Sin(angle - aa))), col, 1);
            display.Draw2dLine(new System.Drawing.Point(tx, ty),
                new System.Drawing.Point(tx - (int)(al * Math.Cos(angle + aa)), ty - (int)(al * Math.Sin(angle + aa))), col, 1);
        }
    }
}
