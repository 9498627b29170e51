/*
 * Offsets one selected curve interactively inside the curve's plane and adds the result to the
 * document. RunCommand reduces the curve to a polyline, places up to five drag handles on segment
 * midpoints and builds an in-plane perpendicular direction. A PolyOffsetConduit draws the preview
 * while a PolyOffsetMouseCallback turns handle drags into a signed distance and rebuilds the
 * offset curves on that shared conduit. A GetPoint loop runs at the same time for typed distances,
 * the B toggle, Enter and Esc, and on confirm the conduit's preview curves are added with the
 * source object's attributes. Both helpers are disabled before the command returns, whatever the
 * outcome.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using InsightDraw.Core;

namespace InsightDraw.Commands
{
    public class PolyOffset : Rhino.Commands.Command
    {
        public override string EnglishName { get { return "PolyOffset"; } }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetObject go = new GetObject();
            go.SetCommandPrompt("Select polyline to offset");
            go.GeometryFilter = ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.Get();
            if (go.CommandResult() != Rhino.Commands.Result.Success)
                return go.CommandResult();

            Curve sourceCurve = go.Object(0).Curve();
            if (sourceCurve == null) return Rhino.Commands.Result.Failure;

            // Get the polyline from the curve. If the curve is not natively a polyline,
            // approximate it at the document tolerance.
            Polyline polyline;
            // At least two points are required so SegmentCount is at least one, which the handle
            // placement and mid-segment lookup below depend on; a curve that still has fewer after
            // approximation ends the command with Failure.
            if (!sourceCurve.TryGetPolyline(out polyline) || polyline.Count < 2)
            {
                var converted = sourceCurve.ToPolyline(doc.ModelAbsoluteTolerance, doc.ModelAngleToleranceRadians, 0, 0);
                if (converted == null || !converted.TryGetPolyline(out polyline) || polyline.Count < 2)
                {
                    RhinoApp.WriteLine("Could not convert selected curve to a polyline.");
                    return Rhino.Commands.Result.Failure;
                }
            }

            // Get the plane of the curve — try native plane first, then fit from polyline
            Plane curvePlane = GetCurvePlane(sourceCurve, doc);

            // Compute handle positions: multiple points along the polyline
            var handlePositions = new List<Point3d>();
            // One handle per segment, capped at five and never fewer than one. Handle i sits at
            // fraction (i+1)/(n+1) of the segment index range: with 3 segments t is 0.25, 0.5 and
            // 0.75, giving segments 0, 1 and 2; with 10 segments n is 5 and t*10 truncates to
            // segments 1, 3, 5, 6 and 8. Each handle is that segment's midpoint.
            int numHandles = Math.Max(1, Math.Min(polyline.SegmentCount, 5));
            for (int i = 0; i < numHandles; i++)
            {
                double t = (i + 1.0) / (numHandles + 1);
                int seg = (int)(t * polyline.SegmentCount);
                // The clamp keeps the truncated index inside 0..SegmentCount-1.
                seg = Math.Max(0, Math.Min(seg, polyline.SegmentCount - 1));
                Line segment = polyline.SegmentAt(seg);
                handlePositions.Add(segment.PointAt(0.5));
            }

            // Anchor = a point on the polyline (reference for distance measurement)
            Point3d handleAnchor = handlePositions[handlePositions.Count / 2];
            // midSeg is the middle segment by index (segment 2 of 5, segment 0 of 1). Its unit
            // direction crossed with the plane normal gives a vector lying in the plane and
            // perpendicular to that segment, onto which the drag projects mouse movement. On a
            // bent polyline this direction is perpendicular only to the middle segment.
            int midSeg = (int)(0.5 * polyline.SegmentCount);
            Line midSegment = polyline.SegmentAt(midSeg);
            var midDir = midSegment.Direction;
            midDir.Unitize();
            // Offset direction is perpendicular to the polyline within curvePlane
            var perpDir = Vector3d.CrossProduct(midDir, curvePlane.Normal);
            perpDir.Unitize();

            // Snap steps come from the document's units; during a drag Shift uses the coarse step
            // and Ctrl the fine one.
            double snapCoarse = UnitHelper.GetCoarseSnapIncrement(doc);
            double snapFine = UnitHelper.GetFineSnapIncrement(doc);

            // Setup conduit
            var conduit = new PolyOffsetConduit
            {
                SourcePolyline = polyline,
                HandlePositions = handlePositions,
                BothSides = false
            };
            // The conduit starts with no preview and a zero distance, so only the dimmed source
            // and the handles are drawn until a drag or a typed number.
            conduit.Enabled = true;
            doc.Views.Redraw();

            // Setup mouse callback to handle dragging
            var mcb = new PolyOffsetMouseCallback(conduit, polyline, sourceCurve, perpDir, handleAnchor, snapCoarse, snapFine, curvePlane);
            mcb.Enabled = true;

            RhinoApp.WriteLine("Drag handle to offset. B = toggle both sides. Enter = confirm, Esc = cancel.");

            bool confirm = false;
            while (true)
            {
                // A fresh GetPoint on each pass. Get waits for input while the enabled mouse
                // callback handles drags, and OnMouseDown cancels clicks that land on a handle.
                var gp = new GetPoint();
                gp.SetCommandPrompt("Drag handle, B = both sides, type distance, Enter = confirm");
                gp.AcceptNothing(true);
                gp.AcceptString(true);
                gp.AcceptNumber(true, true);

                GetResult res = gp.Get();

                // Enter with no input confirms and Esc cancels; both leave the loop. Any string
                // other than b is ignored, and a picked point simply starts the next pass.
                if (res == GetResult.Nothing) { confirm = true; break; }
                if (res == GetResult.Cancel) { break; }

                if (res == GetResult.String)
                {
                    var str = gp.StringResult().Trim().ToLower();
                    if (str == "b")
                    {
                        // Toggling rebuilds with flip false, so the main offset returns to the
                        // positive side at the current distance even if a drag or a negative
                        // number had flipped it.
                        conduit.BothSides = !conduit.BothSides;
                        mcb.RebuildPreview(conduit.OffsetDistance, false);
                        doc.Views.Redraw();
                        RhinoApp.WriteLine("Both sides: " + (conduit.BothSides ? "on" : "off"));
                        continue;
                    }
                    continue;
                }

                if (res == GetResult.Number)
                {
                    // The typed magnitude becomes the distance and its sign picks the side: -2.5
                    // stores 2.5 and offsets toward the negative side.
                    double num = gp.Number();
                    conduit.OffsetDistance = Math.Abs(num);
                    mcb.RebuildPreview(conduit.OffsetDistance, num < 0);
                    doc.Views.Redraw();
                    RhinoApp.WriteLine(string.Format("Offset distance set to {0:F2}", conduit.OffsetDistance));
                    continue;
                }
            }

            mcb.Enabled = false;
            conduit.Enabled = false;

            // Distances at or below 0.001, including the untouched zero, end as a cancel; the same
            // threshold hides the on-screen label.
            if (confirm && conduit.OffsetDistance > 0.001)
            {
                // The source object's attributes are duplicated for the new curves. The other-side
                // curve is added only while BothSides is on, because PreviewOffsetOther keeps its
                // last result after the toggle is switched off.
                var attrs = go.Object(0).Object()?.Attributes.Duplicate();
                int addedCount = 0;
                if (conduit.PreviewOffset != null)
                {
                    doc.Objects.AddCurve(conduit.PreviewOffset, attrs);
                    addedCount++;
                }
                if (conduit.BothSides && conduit.PreviewOffsetOther != null)
                {
                    doc.Objects.AddCurve(conduit.PreviewOffsetOther, attrs);
                    addedCount++;
                }
                doc.Views.Redraw();
                RhinoApp.WriteLine(string.Format("{0} offset curve(s) added.", addedCount));
                return Rhino.Commands.Result.Success;
            }

            RhinoApp.WriteLine("PolyOffset cancelled.");
            doc.Views.Redraw();
            return Rhino.Commands.Result.Cancel;
        }

        /// <summary>
        /// Returns the plane the offset works in. This is the curve's own plane when the curve is
        /// planar within model tolerance; otherwise it is a plane fitted through a polyline
        /// approximation of at least three points, and WorldXY when neither is available. Its
        /// normal also sets the drag plane and the perpendicular direction.
        /// </summary>
        private static Plane GetCurvePlane(Curve curve, RhinoDoc doc)
        {
            Plane curvePlane;
            if (curve.TryGetPlane(out curvePlane, doc.ModelAbsoluteTolerance))
                return curvePlane;

            var pts = new List<Point3d>();
            var polyCurve = curve.ToPolyline(doc.ModelAbsoluteTolerance, doc.ModelAngleToleranceRadians, 0, 0);
            Polyline pl;
            if (polyCurve != null && polyCurve.TryGetPolyline(out pl))
                pts.AddRange(pl);

            if (pts.Count >= 3)
            {
                Plane.FitPlaneToPoints(pts, out curvePlane);
                return curvePlane;
            }
            return Plane.WorldXY;
        }

    }

    // ---------------------------------------------------------------
    //  Conduit: draws source polyline + offset preview
    // ---------------------------------------------------------------
    public class PolyOffsetConduit : DisplayConduit
    {
        public Polyline SourcePolyline { get; set; }
        /// <summary>
        /// Written by PolyOffsetMouseCallback.RebuildPreview and read both here and by the command
        /// on confirm; either one is null when Offset returned no curve.
        /// </summary>
        public Curve PreviewOffset { get; set; }
        public Curve PreviewOffsetOther { get; set; }
        /// <summary>
        /// World positions of the drag handles; Point3d.Unset entries are skipped when drawing,
        /// when hit-testing and when starting a drag.
        /// </summary>
        public List<Point3d> HandlePositions { get; set; } = new List<Point3d>();
        public double OffsetDistance { get; set; }
        public bool BothSides { get; set; }
        /// <summary>
        /// True from a mouse down on a handle until the matching mouse up; it switches the handle
        /// color to Active.
        /// </summary>
        public bool IsDragging { get; set; }

        /// <summary>
        /// Outer ring radius in screen pixels.
        /// </summary>
        private const int HandleR = 7;

        /// <summary>
        /// Draws in the screen overlay: the source segments dimmed at width 1, the preview curves
        /// in the accent color at width 2, and each handle as two rings of radius 7 and 2 pixels
        /// around its client position.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            if (SourcePolyline == null) return;

            var dp = e.Display;
            var vp = e.Viewport;

            // Source polyline, dimmed
            for (int i = 0; i < SourcePolyline.SegmentCount; i++)
            {
                var seg = SourcePolyline.SegmentAt(i);
                dp.DrawLine(seg, InsightDrawColors.Dim, 1);
            }

            // Preview offset in accent color
            if (PreviewOffset != null)
                dp.DrawCurve(PreviewOffset, InsightDrawColors.Accent, 2);

            // Both sides preview
            if (BothSides && PreviewOffsetOther != null)
                dp.DrawCurve(PreviewOffsetOther, InsightDrawColors.Accent, 2);

            // Handles — two concentric rings
            foreach (var pt in HandlePositions)
            {
                if (pt == Point3d.Unset) continue;
                var sp = vp.WorldToClient(pt);
                // Client coordinates are truncated to whole pixels because the rings are drawn
                // with System.Drawing.Point.
                int x = (int)sp.X, y = (int)sp.Y;

                int steps = 24;
                int innerR = 2;
                var handleColor = IsDragging ? InsightDrawColors.Active : InsightDrawColors.Accent;
                // Outer ring
                for (int i = 0; i < steps; i++)
                {
                    // Each ring is a 24-sided polygon: step i spans angles i*15° to (i+1)*15°, and
                    // the last step ends at 360°, which closes the ring.
                    double a1 = i * 2 * Math.PI / steps;
                    double a2 = (i + 1) * 2 * Math.PI / steps;
                    var p1 = new System.Drawing.Point(x + (int)(HandleR * Math.Cos(a1)), y + (int)(HandleR * Math.Sin(a1)));
                    var p2 = new System.Drawing.Point(x + (int)(HandleR * Math.Cos(a2)), y + (int)(HandleR * Math.Sin(a2)));
                    dp.Draw2dLine(p1, p2, handleColor, 2f);
                }
                // Inner ring
                for (int i = 0; i < steps; i++)
                {
                    double a1 = i * 2 * Math.PI / steps;
                    double a2 = (i + 1) * 2 * Math.PI / steps;
                    var p1 = new System.Drawing.Point(x + (int)(innerR * Math.Cos(a1)), y + (int)(innerR * Math.Sin(a1)));
                    var p2 = new System.Drawing.Point(x + (int)(innerR * Math.Cos(a2)), y + (int)(innerR * Math.Sin(a2)));
                    dp.Draw2dLine(p1, p2, handleColor, 2f);
                }
            }

            // Distance label near first handle
            if (HandlePositions.Count > 0 && OffsetDistance > 0.001)
            {
                // The label sits 14 pixels to the right of the first handle and 10 pixels above
                // it; ± marks a distance applied to both sides.
                var sp = vp.WorldToClient(HandlePositions[0]);
                string label = BothSides
                    ? string.Format("Offset: ±{0:F2}", OffsetDistance)
                    : string.Format("Offset: {0:F2}", OffsetDistance);
                dp.Draw2dText(label, InsightDrawColors.Accent, new Point2d(sp.X + 14, sp.Y - 10), false, 14);
            }
        }

        /// <summary>
        /// True when any handle lies within tol pixels of screenPt, with the distance inclusive;
        /// OnMouseDown uses its own strict 14-pixel test to start a drag.
        /// </summary>
        public bool HitTest(Point2d screenPt, RhinoViewport vp, double tol = 14)
        {
            foreach (var pt in HandlePositions)
            {
                if (pt == Point3d.Unset) continue;
                var sp = vp.WorldToClient(pt);
                double dist = Math.Sqrt((sp.X - screenPt.X) * (sp.X - screenPt.X) + (sp.Y - screenPt.Y) * (sp.Y - screenPt.Y));
                if (dist <= tol) return true;
            }
            return false;
        }
    }

    // ---------------------------------------------------------------
    //  Mouse callback: handle dragging
    // ---------------------------------------------------------------
    public class PolyOffsetMouseCallback : MouseCallback
    {
        private readonly PolyOffsetConduit _conduit;
        private readonly Polyline _polyline;
        private readonly Curve _offsetSource;
        /// <summary>
        /// Unit in-plane direction perpendicular to the middle segment; the dot product with it
        /// turns a mouse displacement into a signed offset.
        /// </summary>
        private readonly Vector3d _offsetNormal;
        private readonly Point3d _handleAnchor; // point on polyline — reference for distance
        private readonly double _snapCoarse;
        private readonly double _snapFine;
        /// <summary>
        /// Supplies both the drag plane normal and the plane passed to Curve.Offset.
        /// </summary>
        private readonly Plane _curvePlane;

        private bool _isDragging;
        /// <summary>
        /// The handle grabbed on mouse down, or Unset when idle. Distances are measured from it, so
        /// every handle measures from its own position.
        /// </summary>
        private Point3d _activeAnchor = Point3d.Unset;

        public event Action DragUpdated;

        public PolyOffsetMouseCallback(
            PolyOffsetConduit conduit,
            Polyline polyline,
            Curve offsetSource,
            Vector3d offsetNormal,
            Point3d handleAnchor,
            double snapCoarse,
            double snapFine,
            Plane curvePlane)
        {
            _conduit = conduit;
            _polyline = polyline;
            _offsetSource = offsetSource;
            _offsetNormal = offsetNormal;
            _handleAnchor = handleAnchor;
            _snapCoarse = snapCoarse;
            _snapFine = snapFine;
            _curvePlane = curvePlane;
        }

        /// <summary>
        /// Picks the handle nearest the left click that lies strictly within 14 pixels, and ties
        /// keep the first handle in list order. On a hit it starts a drag and cancels the event so
        /// the click is not treated as a pick; a click anywhere else passes through unchanged.
        /// </summary>
        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            if (e.MouseButton != MouseButton.Left) return;

            var vp = e.View?.ActiveViewport;
            if (vp == null) return;

            var screenPt = new Point2d(e.ViewportPoint.X, e.ViewportPoint.Y);

            Point3d closestHandle = Point3d.Unset;
            double closestDist = 14;
            foreach (var hp in _conduit.HandlePositions)
            {
                if (hp == Point3d.Unset) continue;
                var sp = vp.WorldToClient(hp);
                double d = Math.Sqrt((sp.X - screenPt.X) * (sp.X - screenPt.X) + (sp.Y - screenPt.Y) * (sp.Y - screenPt.Y));
                if (d < closestDist)
                {
                    closestDist = d;
                    closestHandle = hp;
                }
            }

            if (closestHandle != Point3d.Unset)
            {
                _activeAnchor = closestHandle;
                _isDragging = true;
                _conduit.IsDragging = true;
                e.Cancel = true;
            }
        }

        /// <summary>
        /// While dragging, intersects the mouse ray with the plane through the grabbed handle
        /// parallel to the curve plane. The dot product of the displacement with _offsetNormal
        /// becomes the signed distance.
        /// </summary>
        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            if (!_isDragging) return;

            var vp = e.View?.ActiveViewport;
            if (vp == null) return;

            // Measure the signed distance from the active handle along the offset direction
            var mouseRay = vp.ClientToWorld(e.ViewportPoint);
            var hitPt = ClosestPointOnRayToPlane(mouseRay, _activeAnchor, _curvePlane.Normal);
            double rawDist = (hitPt - _activeAnchor) * _offsetNormal;

            double snap = 0;
            if (e.ShiftKeyDown) snap = _snapCoarse;
            else if (e.CtrlKeyDown) snap = _snapFine;
            // Shift takes priority over Ctrl. Snapping rounds to the nearest multiple: 3.7 with a
            // step of 0.5 gives Round(7.4)*0.5 = 3.5. Math.Round uses banker's rounding by
            // default, so an exact half goes to the even multiple.
            if (snap > 0)
                rawDist = Math.Round(rawDist / snap) * snap;

            // The conduit stores the magnitude and the sign picks the side, so dragging across the
            // curve flips the offset.
            double dist = Math.Abs(rawDist);
            bool flip = rawDist < 0;

            _conduit.OffsetDistance = dist;
            RebuildPreview(dist, flip);

            // Redraws so the new preview appears, then raises DragUpdated for any subscriber.
            RhinoDoc.ActiveDoc?.Views.Redraw();
            DragUpdated?.Invoke();
            e.Cancel = true;
        }

        /// <summary>
        /// Ends a drag only for the left button and only while one is active; it clears the anchor
        /// and restores the handle color.
        /// </summary>
        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            if (e.MouseButton != MouseButton.Left || !_isDragging) return;

            _isDragging = false;
            _conduit.IsDragging = false;
            _activeAnchor = Point3d.Unset;
            RhinoDoc.ActiveDoc?.Views.Redraw();
            e.Cancel = true;
        }

        /// <summary>
        /// Rebuilds the conduit's preview curves from the source curve rather than from its
        /// polyline approximation, using sharp corners and model tolerance (0.001 when there is no
        /// active document). Only the first curve Offset returns is kept, and null is stored when
        /// it returns none. The opposite side uses the negated distance and is rebuilt only while
        /// BothSides is on.
        /// </summary>
        public void RebuildPreview(double distance, bool flip)
        {
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            double signedDist = flip ? -distance : distance;

            // Perpendicular offset — Rhino's own Offset() handles lines, arcs, polylines, nurbs
            var offsets = _offsetSource.Offset(_curvePlane, signedDist, tol, CurveOffsetCornerStyle.Sharp);
            _conduit.PreviewOffset = offsets != null && offsets.Length > 0 ? offsets[0] : null;

            if (_conduit.BothSides)
            {
                var offsetsOther = _offsetSource.Offset(_curvePlane, -signedDist, tol, CurveOffsetCornerStyle.Sharp);
                _conduit.PreviewOffsetOther = offsetsOther != null && offsetsOther.Length > 0 ? offsetsOther[0] : null;
            }
        }

        /// <summary>
        /// Intersects the ray with the plane through the anchor with the given normal. Also serves
        /// FilletMouseCallback's drag.
        /// </summary>
        internal static Point3d ClosestPointOnRayToPlane(Line ray, Point3d anchor, Vector3d normal)
        {
            // The direction is unitized so that t below is a distance along the ray. t solves
            // (From + t*dir - anchor)·normal = 0. For example, with From at z=10, dir (0,0,-1),
            // the anchor at z=0 and normal (0,0,1), t = (-10)/(-1) = 10, which lands on z=0.
            var rayDir = ray.Direction;
            rayDir.Unitize();

            double denom = rayDir * normal;
            // Rays nearly parallel to the plane (|cos| ≤ 1e-6) are rejected, and so are
            // intersections at or behind the ray start.
            if (Math.Abs(denom) > 1e-6)
            {
                double t = ((anchor - ray.From) * normal) / denom;
                if (t > 0) return ray.From + rayDir * t;
            }

            // Ray is parallel to plane or behind — project anchor onto ray
            double dist = (anchor - ray.From) * rayDir;
            return ray.From + rayDir * Math.Max(0, dist);
        }
    }
}
