/*
 * Turns mouse events into segment slides on the shared conduit. Without a drag, moves only update
 * the hovered segment. A left press on a hit segment starts a drag: it records the segment, a
 * start point on the horizontal plane at the segment midpoint's height, and a horizontal normal to
 * the segment. Each move then projects the cursor onto that plane, takes its signed offset along
 * the normal, and rebuilds the preview from _source. Release copies the preview into _source and
 * the conduit's source, so the next drag starts from the slid shape. The geometry works in the XY
 * plane.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.UI;
using InsightDraw.Core;

namespace InsightDraw.Commands
{
    public class SegmentSlideMouseCallback : MouseCallback
    {
        private readonly SegmentSlideConduit _conduit;
        /// <summary>
        /// The base polyline for the current drag. It is replaced on release, so slides accumulate.
        /// </summary>
        private Polyline _source;
        private bool _isDragging;
        private Point3d _dragStart = Point3d.Unset;
        /// <summary>
        /// A unit horizontal vector across the segment, from segment direction × Z. A segment along
        /// +X gives (1,0,0)×(0,0,1) = (0,-1,0).
        /// </summary>
        private Vector3d _slideNormal = Vector3d.Unset;

        /// <summary>
        /// Raised after each drag move has rebuilt the preview and requested a redraw.
        /// </summary>
        public event Action DragUpdated;

        public SegmentSlideMouseCallback(SegmentSlideConduit conduit, Polyline source)
        {
            _conduit = conduit;
            _source = source;
        }

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            var vp = e.View?.ActiveViewport;
            if (vp == null) return;
            var screenPt = new Point2d(e.ViewportPoint.X, e.ViewportPoint.Y);

            if (!_isDragging)
            {
                int hit = _conduit.HitTestSegment(screenPt, vp);
                // Redraws only when the hovered index changes, not on every mouse move.
                if (hit != _conduit.HoveredSegment)
                {
                    _conduit.HoveredSegment = hit;
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                }
                return;
            }

            // Project mouse ray onto the plane through dragStart with normal Z
            var ray = vp.ClientToWorld(e.ViewportPoint);
            // The start and current points are found on the same horizontal plane, so their
            // difference measures sideways motion.
            var mousePt = ClosestPointOnRayAtZ(ray, _dragStart.Z);

            var delta = mousePt - _dragStart;
            // The dot product gives a signed offset. With normal (0,-1,0) and delta (2,-3,0) it is
            // 3: a slide of 3 toward -Y. The label shows the absolute value, and the sign goes to
            // the preview.
            double alongNormal = delta * _slideNormal;

            _conduit.SlideDistance = Math.Abs(alongNormal);

            // Build preview polyline
            _conduit.PreviewPolyline = BuildSlidePreview(_source, _conduit.ActiveSegment, alongNormal);
            RhinoDoc.ActiveDoc?.Views.Redraw();
            DragUpdated?.Invoke();
            e.Cancel = true;
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            if (e.MouseButton != MouseButton.Left) return;
            var vp = e.View?.ActiveViewport;
            if (vp == null) return;
            var screenPt = new Point2d(e.ViewportPoint.X, e.ViewportPoint.Y);

            int seg = _conduit.HitTestSegment(screenPt, vp);
            if (seg >= 0)
            {
                _conduit.ActiveSegment = seg;
                // Clearing hover avoids a stale highlight after the drag ends, until the next move
                // hit-tests again.
                _conduit.HoveredSegment = -1;
                _isDragging = true;

                var line = _source.SegmentAt(seg);
                var ray = vp.ClientToWorld(e.ViewportPoint);
                // The drag plane passes through the segment's midpoint height, so a sloped segment
                // is dragged at its middle height.
                _dragStart = ClosestPointOnRayAtZ(ray, line.PointAt(0.5).Z);
                var segDir = line.Direction;
                segDir.Unitize();
                _slideNormal = Vector3d.CrossProduct(segDir, Vector3d.ZAxis);
                _slideNormal.Unitize();
                e.Cancel = true;
            }
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            // Other buttons, and releases that did not start on a segment, are ignored.
            if (e.MouseButton != MouseButton.Left || !_isDragging) return;
            _isDragging = false;

            // Commit the preview as the new source polyline
            if (_conduit.PreviewPolyline != null)
            {
                // Copying the points gives _source its own list, separate from the preview object
                // the conduit holds.
                _source = new Polyline(_conduit.PreviewPolyline);
                _conduit.SourcePolyline = _source;
                // Setting SlideDistance to 0 hides the label. PreviewPolyline is kept, so the
                // conduit still draws it and the command can read it on Enter.
                _conduit.SlideDistance = 0;
            }
            _conduit.ActiveSegment = -1;
            e.Cancel = true;
        }

        // Build a polyline where segment segIdx is slid by dist along normal
        private static Polyline BuildSlidePreview(Polyline source, int segIdx, double dist)
        {
            // All points are copied, and only the two endpoints of segIdx are moved. Each
            // neighbouring segment keeps its far vertex.
            var pts = new Point3d[source.Count];
            for (int i = 0; i < source.Count; i++) pts[i] = source[i];

            bool closed = source.IsClosed;
            // A closed polyline repeats its first point at the end. n counts distinct vertices, so
            // wraparound uses modulo n. For example, 5 points closed gives n = 4.
            int n = closed ? source.Count - 1 : source.Count;
            var seg = source.SegmentAt(segIdx);
            var segDir = seg.Direction;
            segDir.Unitize();
            var normal = Vector3d.CrossProduct(segDir, Vector3d.ZAxis);
            normal.Unitize();
            var shift = normal * dist;

            // New positions for shifted vertices
            int i0 = segIdx, i1 = segIdx + 1;
            var p0 = source[i0] + shift;
            var p1 = source[i1] + shift;

            // Intersect shifted p0 with the previous segment direction
            int prevI = closed ? (i0 - 1 + n) % n : i0 - 1;
            if (prevI >= 0 && prevI < source.Count)
            {
                // The new vertex is where the shifted segment's line meets the previous segment's
                // line, so that neighbour keeps its direction. If the lines are parallel, the
                // plain shifted point is used.
                var prevDir = source[i0] - source[prevI];
                prevDir.Unitize();
                if (TryLineIntersectXY(source[prevI], prevDir, p0, segDir, out var xp0))
                    pts[i0] = xp0;
                else
                    pts[i0] = p0;
            }
            else pts[i0] = p0;

            // Intersect shifted p1 with the next segment direction
            int nextI = closed ? (i1 + 1) % n : i1 + 1;
            // Open on the last segment gives Count, which skips the intersection. Closed with n =
            // 4 and segIdx 3 gives i1 = 4 and nextI = 1, since point 4 repeats point 0.
            if (nextI < source.Count)
            {
                var nextDir = source[i1] - source[nextI];
                nextDir.Unitize();
                if (TryLineIntersectXY(source[nextI], nextDir, p1, segDir, out var xp1))
                    pts[i1] = xp1;
                else
                    pts[i1] = p1;
            }
            else pts[i1] = p1;

            if (closed)
            {
                // If the moved segment ends on the repeated closing point, that position is copied
                // to index 0. The last point is then made equal to the first, so the polyline
                // stays closed.
                if (i1 == source.Count - 1) pts[0] = pts[i1];
                pts[source.Count - 1] = pts[0];
            }
            return new Polyline(pts);
        }

        private static bool TryLineIntersectXY(Point3d p1, Vector3d d1, Point3d p2, Vector3d d2,
            out Point3d result)
        {
            result = Point3d.Unset;
            // det is the 2D cross product of the directions, and near zero means parallel lines. t
            // solves p1 + t·d1 = p2 + s·d2 by Cramer's rule. Example: p1 (0,0), d1 (0,1), p2
            // (2,5), d2 (1,0) gives det -1 and t 5, so the result is (0,5). The result's Z comes
            // from p1.
            double det = d1.X * d2.Y - d1.Y * d2.X;
            if (Math.Abs(det) < 1e-10) return false;
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            double t = (dx * d2.Y - dy * d2.X) / det;
            result = new Point3d(p1.X + t * d1.X, p1.Y + t * d1.Y, p1.Z);
            return true;
        }

        // Closest point on a screen ray to a horizontal plane at z (top-down projection).
        // Handles rays nearly parallel to ZAxis (vertical rays) by using a forward-progress check.
        private static Point3d ClosestPointOnRayAtZ(Line ray, double z)
        {
            var view = ray.Direction;
            view.Unitize();
            double dz = view.Z;
            // For a ray from Z 10 with direction Z -1 and a plane at z 0, t = 10 gives a point at
            // Z 0. When the ray is nearly horizontal, or the plane lies behind the ray's start,
            // the fallback clamps to 0 and returns the ray's start. For example, from Z 10 with
            // direction Z +0.5 toward a plane at z 0, fwd = -5, which clamps to 0.
            if (Math.Abs(dz) > 1e-6)
            {
                double t = (z - ray.From.Z) / dz;
                if (t > 0) return ray.From + view * t;
            }
            double fwd = new Vector3d(0, 0, z - ray.From.Z) * view;
            return ray.From + view * Math.Max(0, fwd);
        }
    }
}
