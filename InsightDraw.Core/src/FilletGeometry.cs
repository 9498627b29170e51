using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace InsightDraw.Core
{
    /// <summary>
    /// Per-corner fillet state. Eligibility is decided at corner identification.
    /// </summary>
    public class CornerState
    {
        public Point3d Position { get; }
        public double Radius { get; set; }
        public double MaxRadius { get; }
        public bool IsEligible { get; }

        public CornerState(Point3d position, double maxRadius, bool isEligible)
        {
            Position = position;
            MaxRadius = maxRadius;
            IsEligible = isEligible;
            Radius = 0.0;
        }
    }

    /// <summary>
    /// Pure geometry helpers for per-corner fillet radii.
    /// No Rhino.Display dependency.
    /// </summary>
    public static class FilletGeometry
    {
        private const double MinSegmentLength = 1e-6;

        /// <summary>
        /// Builds CornerState list for a polyline.
        /// Closed: all points. Open: interior points only (first/last are fixed endpoints, never fillettable).
        /// </summary>
        public static List<CornerState> BuildCorners(Polyline poly)
        {
            var corners = new List<CornerState>();
            bool isClosed = poly.IsClosed;
            // A closed polyline repeats its first point at the end, so the duplicate is dropped
            // from the wrap-around count; with 5 stored points a closed square has 4 corners.
            int ptCount  = isClosed ? poly.Count - 1 : poly.Count;

            // A closed polyline also gets a corner for its duplicated last point; index math below
            // uses ptCount, so only the first ptCount entries are read.
            for (int i = 0; i < poly.Count; i++)
            {
                // Endpoints of an open polyline are always ineligible.
                bool isEligible = isClosed || (i > 0 && i < poly.Count - 1);
                double maxRadius = 0.0;

                if (isEligible)
                {
                    // Closed corners wrap, so corner 0 looks back to corner ptCount-1, never to
                    // the duplicated last point.
                    int prev = isClosed ? ((i - 1 + ptCount) % ptCount) : (i - 1);
                    int next = isClosed ? ((i + 1) % ptCount) : (i + 1);

                    double dPrev = poly[i].DistanceTo(poly[prev]);
                    double dNext = poly[i].DistanceTo(poly[next]);
                    // Half the shorter neighbouring edge, so two corners sharing an edge can each
                    // take their full share without overlapping: edges of 4 and 10 give 2.
                    maxRadius = Math.Min(dPrev, dNext) * 0.5;

                    if (maxRadius < MinSegmentLength) isEligible = false; // zero-length neighbors
                }

                corners.Add(new CornerState(poly[i], maxRadius, isEligible));
            }

            return corners;
        }

        /// <summary>
        /// Returns setback distance d for a corner at vertex idx given its radius.
        /// Returns 0 if corner is not eligible or radius is 0.
        /// Geometry: d = r / tan(α/2) where α is the interior angle at the corner.
        /// </summary>
        public static double GetSetback(
            CornerState corner, Polyline poly, int idx,
            List<CornerState> corners, bool isClosed, int ptCount)
        {
            if (!corner.IsEligible || corner.Radius <= 0.0) return 0.0;
            return ComputeSetback(poly, corners, idx, isClosed, ptCount);
        }

        /// <summary>
        /// Builds a filleted curve from a polyline using per-corner radii.
        /// Applies setback trimming and resolves adjacent-corner collisions.
        /// </summary>
        public static Curve BuildFilletedCurve(Polyline poly, List<CornerState> corners)
        {
            bool isClosed = poly.IsClosed;
            int ptCount   = isClosed ? poly.Count - 1 : poly.Count;
            int segCount  = isClosed ? ptCount : ptCount - 1;

            // Collision detection: reduce opposing radii when sum of setbacks exceeds segment length
            for (int i = 0; i < segCount; i++)
            {
                // Wrapping to 0 only happens on the closing edge of a closed polyline; for open
                // ones it marks the end and is skipped.
                int next = (i + 1) % ptCount;
                if (!isClosed && next == 0) continue; // already terminal

                double segLen = poly[i].DistanceTo(poly[next]);

                double dLeft  = corners[i].IsEligible && corners[i].Radius > 0.0
                    ? ComputeSetback(poly, corners, i,    isClosed, ptCount) : 0.0;
                double dRight = corners[next].IsEligible && corners[next].Radius > 0.0
                    ? ComputeSetback(poly, corners, next, isClosed, ptCount) : 0.0;

                // Setbacks that fit on the edge need no change; only overlapping pairs are shrunk.
                if (dLeft + dRight <= segLen || dLeft + dRight <= 0.0) continue;

                // The corner with the larger setback keeps its radius and the other is reduced; the
                // larger is cut down too when its setback alone overruns the edge.
                if (dLeft >= dRight)
                {
                    if (dLeft > segLen) corners[i].Radius *= segLen / dLeft;
                    // Right corner yields: s_next = L - s_left
                    double sNext = Math.Max(0.0, segLen * 0.999 - dLeft);
                    if (corners[next].IsEligible && corners[next].Radius > 0.0)
                    {
                        // Setback is proportional to radius at a fixed angle, so radius/setback
                        // converts the allowed setback back to a radius: r 3, d 5, allowed 2.99
                        // gives r 1.794.
                        double rScale = dRight > 0.0 ? corners[next].Radius / dRight : 0.0;
                        if (rScale > 1e-10)
                            corners[next].Radius = Math.Min(corners[next].Radius, sNext * rScale);
                    }
                }
                else
                {
                    if (dRight > segLen) corners[next].Radius *= segLen / dRight;
                    double sPrev = Math.Max(0.0, segLen * 0.999 - dRight);
                    if (corners[i].IsEligible && corners[i].Radius > 0.0)
                    {
                        double rScale = dLeft > 0.0 ? corners[i].Radius / dLeft : 0.0;
                        if (rScale > 1e-10)
                            corners[i].Radius = Math.Min(corners[i].Radius, sPrev * rScale);
                    }
                }
            }

            // Build polycurve: setback-trimmed main segments + fillet arcs at eligible corners
            var result = new PolyCurve();

            // Each edge emits its trimmed line and then the arc at its end corner, so segments are
            // appended in path order.
            for (int i = 0; i < segCount; i++)
            {
                int next = (i + 1) % ptCount;
                if (!isClosed && next == 0) break;

                Point3d p1 = poly[i];
                Point3d p2 = poly[next];

                double setbackLeft  = corners[i].IsEligible && corners[i].Radius > 0.0
                    ? ComputeSetback(poly, corners, i,    isClosed, ptCount) : 0.0;
                double setbackRight = corners[next].IsEligible && corners[next].Radius > 0.0
                    ? ComputeSetback(poly, corners, next, isClosed, ptCount) : 0.0;

                double segLen = p1.DistanceTo(p2);
                // Zero-length edges add nothing and would divide by zero in the direction below.
                if (segLen < MinSegmentLength) continue;

                // Main segment trimmed by both corners' setbacks
                if (segLen - setbackLeft - setbackRight > MinSegmentLength)
                {
                    var dir = (p2 - p1) / segLen;
                    result.Append(new LineCurve(p1 + dir * setbackLeft, p2 - dir * setbackRight));
                }

                // Fillet arc at right corner
                if (corners[next].IsEligible && corners[next].Radius > 0.0)
                {
                    var arc = ComputeFilletArc(poly, corners, next, isClosed, ptCount);
                    if (arc.IsValid)
                        result.Append(new ArcCurve(arc));
                }
            }

            // Null when everything collapsed, such as a polyline of coincident points.
            if (result.SegmentCount == 0) return null;

            // Closing the end gap within the minimum length covers rounding left by the trims.
            if (isClosed) result.MakeClosed(MinSegmentLength);
            return result;
        }

        // ── Private helpers ────────────────────────────────────────────────────

        private static double ComputeSetback(
            Polyline poly, List<CornerState> corners, int idx, bool isClosed, int ptCount)
        {
            double r = corners[idx].Radius;
            if (r <= 0.0) return 0.0;

            int prevIdx = isClosed ? ((idx - 1 + ptCount) % ptCount) : (idx - 1);
            int nextIdx = isClosed ? ((idx + 1) % ptCount) : (idx + 1);

            var dirPrev = poly[prevIdx] - poly[idx];
            var dirNext = poly[nextIdx] - poly[idx];
            // A neighbour at the same position has no direction, so no setback is possible.
            if (!dirPrev.Unitize() || !dirNext.Unitize()) return 0.0;

            double dot = dirPrev * dirNext;
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            // Half the angle between the two edge directions; a right angle gives 45 degrees and
            // setback equal to r.
            double alpha = Math.Acos(dot) / 2.0;
            // Edges that fold back onto each other make tan near zero, so the setback is treated
            // as 0 instead of growing without bound.
            if (alpha < MinSegmentLength) return 0.0;

            return r / Math.Tan(alpha);
        }

        private static Arc ComputeFilletArc(
            Polyline poly, List<CornerState> corners, int idx, bool isClosed, int ptCount)
        {
            double r = corners[idx].Radius;
            int prevIdx = isClosed ? ((idx - 1 + ptCount) % ptCount) : (idx - 1);
            int nextIdx = isClosed ? ((idx + 1) % ptCount) : (idx + 1);

            var dirPrev = poly[prevIdx] - poly[idx];
            var dirNext = poly[nextIdx] - poly[idx];
            if (!dirPrev.Unitize() || !dirNext.Unitize()) return Arc.Unset;

            double d = ComputeSetback(poly, corners, idx, isClosed, ptCount);
            Point3d tangentPrev = poly[idx] + dirPrev * d;
            Point3d tangentNext = poly[idx] + dirNext * d;

            // Sum of the two unit directions points into the corner along the bisector; it is zero
            // when the edges are exactly opposite.
            var bisect = dirPrev + dirNext;
            if (!bisect.Unitize()) return Arc.Unset;

            double dot = dirPrev * dirNext;
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            double alpha = Math.Acos(dot) / 2.0;
            if (alpha < MinSegmentLength) return Arc.Unset;

            // Distance from vertex to arc midpoint: r / sin(α/2) - r
            double dArc = r / Math.Sin(alpha) - r;
            Point3d midpoint = poly[idx] + bisect * dArc;

            // 3-point arc through both tangent points and the bisector point
            return new Arc(tangentPrev, midpoint, tangentNext);
        }
    }
}
