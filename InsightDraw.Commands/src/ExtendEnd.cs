/*
 * Lets the user extend one end of an open curve by dragging it in the viewport, and adds the
 * extended curve to the document on confirm. RunCommand picks the curve, then enables a display
 * conduit and a mouse callback. The two share state through the conduit's properties: the callback
 * hit-tests the ends, turns drag distance into a Curve.Extend preview and stores it in
 * PreviewExtension, and the conduit draws whatever those properties hold. A GetPoint loop keeps
 * the command alive until Enter confirms or Esc cancels, and passes the M string on to CycleMode.
 * Both helpers are disabled before the preview is read and added.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace InsightDraw.Commands
{
    public class ExtendEnd : Command
    {
        public override string EnglishName => "ExtendEnd";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select curve to extend");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.Get();
            // Esc or a failed pick returns the getter's own result, so the command ends before any
            // display state exists.
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var curve = go.Object(0).Curve();
            if (curve == null) return Result.Failure;
            // Closed curves are refused here, before the conduit is created, so nothing needs
            // disabling on this path.
            if (curve.IsClosed) { RhinoApp.WriteLine("Cannot extend a closed curve."); return Result.Failure; }

            var conduit = new ExtendEndConduit
            {
                SourceCurve = curve,
                Mode = ExtendMode.Tangent
            };
            conduit.Enabled = true;
            doc.Views.Redraw();

            // Mouse callback for handle dragging
            var mouseCb = new ExtendEndMouseCallback(conduit, curve);
            // The callback writes hover, drag and preview state into the conduit, so it relies on
            // the conduit already holding SourceCurve.
            mouseCb.Enabled = true;

            RhinoApp.WriteLine("Hover over an end, drag to extend. M = cycle mode (Tangent/Line/Arc). Enter = confirm, Esc = cancel.");

            var confirmed = false;
            while (true)
            {
                // A fresh GetPoint is made on each pass. A picked point matches none of the
                // branches and just re-prompts, so dragging is done only through the mouse
                // callback.
                var gp = new GetPoint();
                gp.SetCommandPrompt("Drag an end to extend. M = cycle mode. Enter = confirm.");
                gp.AcceptNothing(true);
                gp.AcceptString(true);
                gp.AcceptNumber(true, true);
                var res = gp.Get();

                // Enter with no input counts as confirmation; only Nothing and Cancel leave the
                // loop.
                if (res == GetResult.Nothing) { confirmed = true; break; }
                if (res == GetResult.Cancel) break;

                if (res == GetResult.String)
                {
                    // Trimming and lower-casing let both "M" and " m " cycle the mode; any other
                    // string is ignored.
                    var input = gp.StringResult().Trim().ToLower();
                    if (input == "m")
                    {
                        mouseCb.CycleMode();
                        RhinoApp.WriteLine($"Mode: {conduit.Mode}");
                    }
                }
                else if (res == GetResult.Number)
                {
                    RhinoApp.WriteLine("Typed extension length coming soon.");
                }
            }

            // Both helpers are disabled before the result is used, so neither the handles nor the
            // callback outlive the command on either exit path.
            mouseCb.Enabled = false;
            conduit.Enabled = false;

            // Confirming with no preview, either before any drag or after a drag brought back to
            // zero length, falls through to the cancel path.
            if (confirmed && conduit.PreviewExtension != null)
            {
                // The new curve copies the selected object's attributes. The selected curve itself
                // is not modified, so the extension is added alongside it.
                var attr = go.Object(0).Object()?.Attributes.Duplicate();
                doc.Objects.AddCurve(conduit.PreviewExtension, attr);
                doc.Views.Redraw();
                RhinoApp.WriteLine("Extension added.");
                return Result.Success;
            }

            RhinoApp.WriteLine("ExtendEnd cancelled.");
            doc.Views.Redraw();
            return Result.Cancel;
        }
    }

    /// <summary>
    /// Conduit that draws end handles and preview rubber band.
    /// </summary>
    public class ExtendEndConduit : DisplayConduit
    {
        public Curve SourceCurve { get; set; }
        public Curve PreviewExtension { get; set; }
        /// <summary>
        /// Unset means no end is being dragged; the callback sets it on mouse down.
        /// </summary>
        public Point3d ActiveEndPoint { get; set; } = Point3d.Unset;
        /// <summary>
        /// Unset whenever the cursor is outside the hit tolerance of both ends.
        /// </summary>
        public Point3d HoveredEndPoint { get; set; } = Point3d.Unset;
        public ExtendMode Mode { get; set; } = ExtendMode.Tangent;
        /// <summary>
        /// Current drag length in world units, shown as the +N.NN readout; reset to 0 when a drag
        /// is locked in.
        /// </summary>
        public double ExtensionLength { get; set; } = 0.0;
        public bool IsDragging { get; set; } = false;

        /// <summary>
        /// Handle ring radius in screen pixels.
        /// </summary>
        private const int HandleR = 7;

        protected override void DrawOverlay(DrawEventArgs e)
        {
            // Draws nothing until a source curve has been assigned.
            if (SourceCurve == null) return;

            var display = e.Display;
            var vp = e.Viewport;

            // Source curve (dim)
            display.DrawCurve(SourceCurve, InsightDraw.Core.InsightDrawColors.Dim, 1);

            // Preview extension (accent)
            if (PreviewExtension != null)
                display.DrawCurve(PreviewExtension, InsightDraw.Core.InsightDrawColors.Accent, 2);

            // End handles
            DrawEndHandle(display, vp, SourceCurve.PointAtStart, false);
            DrawEndHandle(display, vp, SourceCurve.PointAtEnd, false);

            // Active handle highlight
            var activeH = IsDragging ? ActiveEndPoint : HoveredEndPoint;
            // While dragging, the highlight follows the grabbed end; otherwise it follows the
            // hovered end.
            if (activeH != Point3d.Unset)
            {
                DrawEndHandle(display, vp, activeH, true);
            }

            // Mode label near active handle
            if (IsDragging && ActiveEndPoint != Point3d.Unset)
            {
                // Labels sit at pixel offsets in client coordinates, where Y grows downward, so
                // -28 and -10 place the mode and the length lines above and to the right of the
                // handle.
                var scr = vp.WorldToClient(ActiveEndPoint);
                string modeStr = Mode.ToString().ToUpper();
                display.Draw2dText($"[ {modeStr} ]",
                    InsightDraw.Core.InsightDrawColors.Active,
                    new Point2d(scr.X + 14, scr.Y - 28), false, 12);

                // Inline length readout
                if (ExtensionLength > 0.001)
                {
                    // The 0.001 cutoff matches the one in RebuildPreviewAtPoint, below which no
                    // extension is built.
                    display.Draw2dText($"+{ExtensionLength:F2}",
                        InsightDraw.Core.InsightDrawColors.Accent,
                        new Point2d(scr.X + 14, scr.Y - 10), false, 14);
                }
            }
        }

        /// <summary>
        /// Draws a 7-pixel ring and a 2-pixel dot as 24-segment polygons in screen space; active
        /// handles use the Active color and 2-pixel lines. Vertices are truncated to int. For
        /// example, the ring's first segment runs from (cx+7, cy) to (cx+6, cy+1), since 7·cos15° =
        /// 6.76 and 7·sin15° = 1.81.
        /// </summary>
        private void DrawEndHandle(DisplayPipeline display, RhinoViewport vp, Point3d pt, bool active)
        {
            // Skipping Unset points lets callers pass the hover or active state without checking
            // it first.
            if (pt == Point3d.Unset) return;
            var scr = vp.WorldToClient(pt);
            int cx = (int)scr.X, cy = (int)scr.Y;
            int segs = 24;
            var col = active ? InsightDraw.Core.InsightDrawColors.Active
                             : InsightDraw.Core.InsightDrawColors.Accent;
            int thick = active ? 2 : 1;

            for (int i = 0; i < segs; i++)
            {
                double a0 = i * 2 * Math.PI / segs;
                double a1 = (i + 1) * 2 * Math.PI / segs;
                display.Draw2dLine(
                    new System.Drawing.Point(cx + (int)(HandleR * Math.Cos(a0)), cy + (int)(HandleR * Math.Sin(a0))),
                    new System.Drawing.Point(cx + (int)(HandleR * Math.Cos(a1)), cy + (int)(HandleR * Math.Sin(a1))),
                    col, thick);
            }
            // Center dot
            int dr = 2;
            for (int i = 0; i < segs; i++)
            {
                double a0 = i * 2 * Math.PI / segs;
                double a1 = (i + 1) * 2 * Math.PI / segs;
                display.Draw2dLine(
                    new System.Drawing.Point(cx + (int)(dr * Math.Cos(a0)), cy + (int)(dr * Math.Sin(a0))),
                    new System.Drawing.Point(cx + (int)(dr * Math.Cos(a1)), cy + (int)(dr * Math.Sin(a1))),
                    col, thick);
            }
        }

        /// <summary>Hit-test an end handle. Returns true and the end point when one is within tolerance.</summary>
        public bool HitTestEnd(Point2d screenPt, RhinoViewport vp, out Point3d hitPt, double tol = 20)
        {
            hitPt = Point3d.Unset;
            if (SourceCurve == null) return false;
            // Distances are measured in client pixels, so the tolerance stays the same on screen
            // at any zoom.
            var ss = vp.WorldToClient(SourceCurve.PointAtStart);
            var se = vp.WorldToClient(SourceCurve.PointAtEnd);
            double ds = Math.Sqrt((ss.X - screenPt.X) * (ss.X - screenPt.X) + (ss.Y - screenPt.Y) * (ss.Y - screenPt.Y));
            double de = Math.Sqrt((se.X - screenPt.X) * (se.X - screenPt.X) + (se.Y - screenPt.Y) * (se.Y - screenPt.Y));
            // The nearer end wins if it is within tol. For example, with tol 20, a distance of 12
            // to the start and 40 to the end picks the start. If both distances are exactly equal,
            // neither branch matches and no hit is reported.
            if (ds < de && ds <= tol) { hitPt = SourceCurve.PointAtStart; return true; }
            if (de < ds && de <= tol) { hitPt = SourceCurve.PointAtEnd; return true; }
            return false;
        }
    }

    /// <summary>
    /// Mouse callback for dragging end handles with live rubber band.
    /// </summary>
    public class ExtendEndMouseCallback : MouseCallback
    {
        private readonly ExtendEndConduit _conduit;
        /// <summary>
        /// Extensions are computed from this curve. It starts as the selected curve and is replaced
        /// by a copy of each locked-in extension.
        /// </summary>
        private Curve _source;
        private bool _isDragging = false;
        /// <summary>
        /// Decided at mouse down by which source end the grabbed point is closer to.
        /// </summary>
        private bool _extendingStart = false;
        /// <summary>
        /// Set once any drag has been locked in; decides whether a near-zero drag keeps the preview
        /// or clears it.
        /// </summary>
        private bool _lockedIn = false;

        public event Action ModeChanged;

        public ExtendEndMouseCallback(ExtendEndConduit conduit, Curve source)
        {
            _conduit = conduit; _source = source;
        }

        public void CycleMode()
        {
            // Steps the mode's integer value through 0, 1, 2 and back to 0. It then rebuilds the
            // preview, which has an effect only while an unlocked extension length is pending.
            _conduit.Mode = (ExtendMode)(((int)_conduit.Mode + 1) % 3);
            RebuildPreview();
            RhinoDoc.ActiveDoc?.Views.Redraw();
            ModeChanged?.Invoke();
        }

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            var vp = e.View?.ActiveViewport;
            if (vp == null) return;

            var screenPt = new Point2d(e.ViewportPoint.X, e.ViewportPoint.Y);

            // Without a drag, a move only updates the hover highlight. The event is not cancelled
            // here, so the view still handles it normally.
            if (!_isDragging)
            {
                // Hover detection
                if (_conduit.HitTestEnd(screenPt, vp, out var hitPt, 20))
                    _conduit.HoveredEndPoint = hitPt;
                else
                    _conduit.HoveredEndPoint = Point3d.Unset;
                RhinoDoc.ActiveDoc?.Views.Redraw();
                return;
            }

            // Dragging – project screen point onto the handle's Z-plane
            var worldPt = ClosestPointOnRayAtZ(vp.ClientToWorld(e.ViewportPoint), _conduit.ActiveEndPoint.Z);
            // The distance from the grabbed end to the drag point becomes the extension length,
            // whatever direction the cursor moved. For example, an end at (10,0,0) and a drag
            // point at (13,4,0) give 5.
            _conduit.ExtensionLength = _conduit.ActiveEndPoint.DistanceTo(worldPt);
            RebuildPreviewAtPoint(worldPt);
            RhinoDoc.ActiveDoc?.Views.Redraw();
            // Cancelling marks the move as handled while a drag is in progress.
            e.Cancel = true;
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            if (e.MouseButton != MouseButton.Left) return;
            var vp = e.View?.ActiveViewport;
            if (vp == null) return;
            var screenPt = new Point2d(e.ViewportPoint.X, e.ViewportPoint.Y);

            // A press away from both ends is left to the view. A press on an end starts a drag and
            // clears the hover highlight, so only the active handle is drawn.
            if (_conduit.HitTestEnd(screenPt, vp, out var hitPt, 20))
            {
                _isDragging = true;
                _conduit.IsDragging = true;
                _conduit.ActiveEndPoint = hitPt;
                _conduit.HoveredEndPoint = Point3d.Unset;

                // The end is found by comparing against the current _source, which stays correct
                // after a lock-in has replaced it.
                double ds = hitPt.DistanceTo(_source.PointAtStart);
                double de = hitPt.DistanceTo(_source.PointAtEnd);
                _extendingStart = ds < de;
                e.Cancel = true;
            }
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            // Only a left release that ends a drag started by this callback is handled.
            if (e.MouseButton != MouseButton.Left || !_isDragging) return;
            _isDragging = false;
            _conduit.IsDragging = false;

            // Lock in: the extended curve becomes the new source for further dragging
            if (_conduit.PreviewExtension != null)
            {
                // A copy becomes the new source, so later drags extend the already extended curve.
                // PreviewExtension still holds the whole extended curve, and that curve is what
                // confirming adds.
                _source = _conduit.PreviewExtension.DuplicateCurve();
                _conduit.SourceCurve = _source;
                _conduit.ExtensionLength = 0;
                _lockedIn = true;
            }
            e.Cancel = true;
        }

        private void RebuildPreviewAtPoint(Point3d dragPt)
        {
            double dist = _conduit.ActiveEndPoint.DistanceTo(dragPt);
            // A drag of almost zero leaves the preview at the locked-in curve; with none, it clears
            // the preview, so confirming then adds nothing.
            if (dist < 0.001) { _conduit.PreviewExtension = _lockedIn ? _source : null; return; }

            // Any mode other than Line or Arc, Tangent included, maps to the Smooth style.
            var style = _conduit.Mode switch
            {
                ExtendMode.Line => CurveExtensionStyle.Line,
                ExtendMode.Arc => CurveExtensionStyle.Arc,
                _ => CurveExtensionStyle.Smooth,
            };

            var end = _extendingStart
                ? Rhino.Geometry.CurveEnd.Start
                : Rhino.Geometry.CurveEnd.End;
            // Extend returns the whole curve grown at the chosen end by dist, not just the added
            // piece. A null result clears the preview.
            var ext = _source.Extend(end, dist, style);
            if (ext == null) { _conduit.PreviewExtension = null; return; }
            _conduit.PreviewExtension = ext;
            _conduit.ExtensionLength = dist;
        }

        private void RebuildPreview()
        {
            // After a drag is locked in, the preview is the new source and its length is 0.
            if (_conduit.PreviewExtension == null || _conduit.ExtensionLength < 0.001) return;
            // Rebuilds from a synthetic point ExtensionLength units beyond the end along the unit
            // tangent (backward at the start). That point's distance from the grabbed end equals
            // ExtensionLength, so a pending length of 3 is rebuilt as 3 in the new style.
            RebuildPreviewAtPoint(_extendingStart
                ? _source.PointAtStart - _source.TangentAtStart * _conduit.ExtensionLength
                : _source.PointAtEnd  + _source.TangentAtEnd  * _conduit.ExtensionLength);
        }

        /// <summary>
        /// Returns where the ray meets the plane at height z if that lies ahead of the origin; for
        /// example, a ray from Z=100 pointing straight down reaches z=0 at t=100. If the ray is
        /// nearly horizontal or the plane lies behind it, the vertical offset is projected onto the
        /// direction instead, and that distance is clamped at 0 so the result never falls behind
        /// From.
        /// </summary>
        private static Point3d ClosestPointOnRayAtZ(Line ray, double z)
        {
            var dir = ray.Direction; dir.Unitize();
            double denom = dir.Z;
            if (Math.Abs(denom) > 1e-6)
            {
                double t = (z - ray.From.Z) / denom;
                if (t > 0) return ray.From + dir * t;
            }
            double proj = new Vector3d(0, 0, z - ray.From.Z) * dir;
            return ray.From + dir * Math.Max(0.0, proj);
        }
    }
}
