/*
 * Runs an interactive command that takes one picked curve as a polyline of at least three points
 * and lets the user drag its segments sideways in the viewport. A display conduit draws the
 * polyline, and a mouse callback runs the drag; the command reads the result back from the
 * conduit's preview. A loop of point prompts keeps the command alive while the callback handles
 * the mouse. Enter ends the loop and Esc cancels it. On Enter after at least one drag, the result
 * is added as a new curve carrying a copy of the picked object's attributes, and the picked curve
 * stays in the document.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.UI;
using InsightDraw.Core;

namespace InsightDraw.Commands
{
    public class SegmentSlide : Command
    {
        public override string EnglishName => "SegmentSlide";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Select polyline
            var go = new GetObject();
            go.SetCommandPrompt("Select polyline to slide segments");
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            go.EnablePreSelect(true, true);
            go.Get();
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            var curve = go.Object(0).Curve();
            if (curve == null) return Result.Failure;

            // Convert curve to polyline if it's not already one
            Polyline pline;
            // Fewer than three points means at most one segment. Such input also goes through
            // conversion and is rejected if conversion still gives fewer than three points.
            if (!curve.TryGetPolyline(out pline) || pline.Count < 3)
            {
                // Conversion uses the document's absolute and angle tolerances, so arcs and
                // splines become chains of straight segments.
                var plineCrv = curve.ToPolyline(doc.ModelAbsoluteTolerance,
                    doc.ModelAngleToleranceRadians, 0, 0);
                if (plineCrv == null || !plineCrv.TryGetPolyline(out pline) || pline.Count < 3)
                {
                    RhinoApp.WriteLine("Could not convert selected curve to a polyline.");
                    return Result.Failure;
                }
            }

            var conduit = new SegmentSlideConduit { SourcePolyline = pline };
            conduit.Enabled = true;
            doc.Views.Redraw();

            // Set up the mouse callback for drag interaction
            var callback = new SegmentSlideMouseCallback(conduit, pline);
            // The callback keeps its own reference to the starting polyline and replaces it after
            // each finished drag, so successive slides build on each other.
            callback.Enabled = true;

            RhinoApp.WriteLine(
                "Hover over a segment and drag to slide it. Enter = confirm, Esc = cancel.");

            // Keep running until Enter or Escape
            bool cancelled = false;
            while (true)
            {
                // A clicked point returns from Get and the loop simply prompts again. Only Cancel
                // or Nothing leaves the loop.
                var gp = new GetPoint();
                gp.SetCommandPrompt("Drag a segment to slide. Enter = confirm, Esc = cancel.");
                gp.AcceptNothing(true);
                var res = gp.Get();
                if (res == GetResult.Cancel)
                {
                    cancelled = true;
                    break;
                }
                if (res == GetResult.Nothing) break; // Enter pressed
            }

            // Both are switched off before the result is written, so the overlay and drag handling
            // stop once the command returns.
            callback.Enabled = false;
            conduit.Enabled = false;

            // PreviewPolyline stays null until the first drag moves the mouse, so Enter without a
            // drag is reported as cancelled.
            if (!cancelled && conduit.PreviewPolyline != null)
            {
                var attrs = go.Object(0).Object()?.Attributes.Duplicate();
                doc.Objects.AddCurve(conduit.PreviewPolyline.ToPolylineCurve(), attrs);
                doc.Views.Redraw();
                RhinoApp.WriteLine("Segment slide applied.");
                return Result.Success;
            }

            RhinoApp.WriteLine("SegmentSlide cancelled.");
            doc.Views.Redraw();
            return Result.Cancel;
        }
    }
}
