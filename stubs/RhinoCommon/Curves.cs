// Stand-in for Rhino's RhinoCommon SDK, written for this project: every curve is a chain of line and
// arc pieces, and all curve members work on that chain.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class GeometryBase { }

    public enum CurveEnd { None, Start, End, Both }
    public enum CurveExtensionStyle { Line, Arc, Smooth }
    public enum CurveOffsetCornerStyle { None, Sharp, Round, Smooth, Chamfer }

    /// <summary>One piece of a curve's chain: the line A to B, or an arc.</summary>
    internal sealed class Piece
    {
        public Point3d A, B;
        public Arc Arc;
        public bool IsArc;

        public static Piece Line(Point3d a, Point3d b) => new Piece { A = a, B = b };
        public static Piece Curved(Arc arc) => new Piece { Arc = arc, IsArc = true };

        public double Length => IsArc ? Arc.Length : A.DistanceTo(B);
        public Point3d At(double s) => IsArc ? Arc.PointAtAngle(Arc.Angle * s) : A + (B - A) * s;
        public Vector3d TangentAt(double s) => IsArc ? Arc.TangentAtAngle(Arc.Angle * s) : (B - A).Unit();

        /// <summary>The fraction along this piece of its point closest to p.</summary>
        public double Closest(Point3d p)
        {
            if (!IsArc)
            {
                var d = B - A;
                double len2 = d * d;
                return len2 > 0 ? Math.Max(0, Math.Min(1, ((p - A) * d) / len2)) : 0;
            }
            var v = p - Arc.Center;
            double a = Math.Atan2(v * Arc.Plane.YAxis, v * Arc.Plane.XAxis);
            if (a < 0) a += 2 * Math.PI;
            if (a <= Arc.Angle) return a / Arc.Angle;
            return p.DistanceTo(At(0)) <= p.DistanceTo(At(1)) ? 0 : 1;
        }
    }

    /// <summary>
    /// Base of all curves. The parameter runs from 0 to the number of pieces: piece i covers [i, i+1].
    /// </summary>
    public abstract class Curve : GeometryBase
    {
        private const double ClosedTolerance = 1e-9;

        /// <summary>The curve's chain; a fresh copy each call, so callers may change it.</summary>
        internal abstract List<Piece> Pieces();

        public abstract Curve DuplicateCurve();

        public Point3d PointAtStart => Pieces()[0].At(0);
        public Point3d PointAtEnd => Pieces().Last().At(1);
        public Vector3d TangentAtStart => Pieces()[0].TangentAt(0);
        public Vector3d TangentAtEnd => Pieces().Last().TangentAt(1);
        public bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) < ClosedTolerance && GetLength() > ClosedTolerance;

        public double GetLength() => Pieces().Sum(p => p.Length);

        public Point3d PointAt(double t)
        {
            var ps = Pieces();
            int i = Math.Max(0, Math.Min(ps.Count - 1, (int)Math.Floor(t)));
            return ps[i].At(Math.Max(0, Math.Min(1, t - i)));
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            var ps = Pieces();
            t = 0;
            double best = double.MaxValue;
            for (int i = 0; i < ps.Count; i++)
            {
                double s = ps[i].Closest(testPoint);
                double d = ps[i].At(s).DistanceTo(testPoint);
                if (d < best) { best = d; t = i + s; }
            }
            return ps.Count > 0;
        }

        /// <summary>True for a chain of lines only; the polyline holds their end points.</summary>
        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = LineVertices(Pieces());
            return polyline != null;
        }

        /// <summary>The end points of a chain of lines; null when the chain holds an arc.</summary>
        private static Polyline LineVertices(List<Piece> ps)
        {
            if (ps.Any(p => p.IsArc)) return null;
            var vertices = new Polyline { ps[0].A };
            vertices.AddRange(ps.Select(p => p.B));
            return vertices;
        }

        public bool IsPolyline() => TryGetPolyline(out _);

        /// <summary>True for a single arc that is not a full circle.</summary>
        public bool TryGetArc(out Arc arc, double tolerance)
        {
            var ps = Pieces();
            arc = Arc.Unset;
            if (ps.Count != 1 || !ps[0].IsArc || IsClosed) return false;
            arc = ps[0].Arc;
            return true;
        }

        /// <summary>True for a single full circle.</summary>
        public bool TryGetCircle(out Circle circle, double tolerance)
        {
            var ps = Pieces();
            circle = new Circle();
            if (ps.Count != 1 || !ps[0].IsArc || !IsClosed) return false;
            circle = new Circle(ps[0].Arc.Center, ps[0].Arc.Radius);
            return true;
        }

        /// <summary>The plane of a planar curve that is not a straight line.</summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            var samples = new List<Point3d>();
            foreach (var p in Pieces())
                for (int k = 0; k < (p.IsArc ? 4 : 1); k++) samples.Add(p.At(k / 4.0));
            samples.Add(PointAtEnd);
            var n = Plane.NewellNormal(samples);
            plane = Plane.WorldXY;
            if (n.Length < tolerance * tolerance || !n.Unitize()) return false;
            var origin = samples[0];
            if (samples.Any(s => Math.Abs((s - origin) * n) > tolerance)) return false;
            plane = new Plane(origin, n);
            return true;
        }

        /// <summary>
        /// A polyline through the pieces' ends, with arcs cut into chords that stray from them by no
        /// more than tolerance.
        /// </summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumSegmentLength, double maximumSegmentLength)
        {
            var ps = Pieces();
            var pts = new Polyline { ps[0].At(0) };
            foreach (var p in ps)
            {
                int n = 1;
                if (p.IsArc)
                {
                    double step = 2 * Math.Acos(Math.Max(-1, Math.Min(1, 1 - tolerance / p.Arc.Radius)));
                    n = Math.Max(1, (int)Math.Ceiling(p.Arc.Angle / Math.Max(step, 1e-3)));
                }
                for (int k = 1; k <= n; k++) pts.Add(p.At((double)k / n));
            }
            return new PolylineCurve(pts);
        }

        /// <summary>
        /// A new curve, longer by length at one end: Line style adds a straight piece along the end
        /// tangent, Arc and Smooth carry an arc end on along its circle. Null for a closed curve.
        /// </summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            if (IsClosed || length <= 0) return null;
            var ps = Pieces();
            bool atStart = side == CurveEnd.Start;
            var p = atStart ? ps[0] : ps[ps.Count - 1];
            if (!p.IsArc)
            {
                var dir = (p.B - p.A).Unit();
                if (atStart) p.A -= dir * length; else p.B += dir * length;
            }
            else if (style != CurveExtensionStyle.Line)
            {
                double da = length / p.Arc.Radius;
                var plane = p.Arc.Plane;
                if (atStart)
                {
                    plane.XAxis = plane.XAxis * Math.Cos(da) - plane.YAxis * Math.Sin(da);
                    plane.YAxis = Vector3d.CrossProduct(plane.ZAxis, plane.XAxis);
                }
                p.Arc = new Arc(plane, p.Arc.Radius, Math.Min(2 * Math.PI, p.Arc.Angle + da));
            }
            else if (atStart)
                ps.Insert(0, Piece.Line(p.At(0) - p.TangentAt(0) * length, p.At(0)));
            else
                ps.Add(Piece.Line(p.At(1), p.At(1) + p.TangentAt(1) * length));
            return FromPieces(ps);
        }

        /// <summary>
        /// The curve moved sideways in plane by distance: positive towards each piece's direction
        /// crossed with the plane normal. Moved lines meet at their intersections (sharp corners),
        /// arcs become concentric arcs. Null when an arc's radius would reach zero.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            var n = plane.Normal.Unit();
            var ps = Pieces();
            foreach (var p in ps)
            {
                if (p.IsArc)
                {
                    double r = p.Arc.Radius + distance * Math.Sign(p.Arc.Plane.ZAxis * n);
                    if (r <= tolerance) return null;
                    p.Arc = new Arc(p.Arc.Plane, r, p.Arc.Angle);
                    continue;
                }
                var move = Vector3d.CrossProduct(p.B - p.A, n).Unit() * distance;
                p.A += move; p.B += move;
            }
            bool closed = IsClosed;
            for (int i = 0; i < ps.Count - (closed ? 0 : 1); i++)
            {
                Piece a = ps[i], b = ps[(i + 1) % ps.Count];
                if (a.IsArc || b.IsArc) continue;
                Vector3d d1 = a.B - a.A, d2 = b.B - b.A, c = Vector3d.CrossProduct(d1, d2);
                if (c * c < 1e-18 * (d1 * d1) * (d2 * d2)) continue;
                double s = (Vector3d.CrossProduct(b.A - a.A, d2) * c) / (c * c);
                a.B = b.A = a.A + d1 * s;
            }
            return new[] { FromPieces(ps) };
        }

        /// <summary>A chain as the plainest curve: a polyline, a single arc, or a polycurve.</summary>
        internal static Curve FromPieces(List<Piece> ps)
        {
            var vertices = LineVertices(ps);
            if (vertices != null) return new PolylineCurve(vertices);
            if (ps.Count == 1) return new ArcCurve(ps[0].Arc);
            var pc = new PolyCurve();
            foreach (var p in ps)
                pc.Append(p.IsArc ? (Curve)new ArcCurve(p.Arc) : new LineCurve(p.A, p.B));
            return pc;
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) { Line = new Line(from, to); }

        public Line Line { get; }

        internal override List<Piece> Pieces() => new List<Piece> { Piece.Line(Line.From, Line.To) };
        public override Curve DuplicateCurve() => new LineCurve(Line.From, Line.To);
    }

    public class PolylineCurve : Curve
    {
        private readonly Polyline _points;

        public PolylineCurve(IEnumerable<Point3d> points) { _points = new Polyline(points); }

        public int PointCount => _points.Count;
        public Point3d Point(int index) => _points[index];

        internal override List<Piece> Pieces()
        {
            var ps = new List<Piece>();
            for (int i = 0; i + 1 < _points.Count; i++) ps.Add(Piece.Line(_points[i], _points[i + 1]));
            return ps;
        }

        public override Curve DuplicateCurve() => new PolylineCurve(_points);
    }

    public class ArcCurve : Curve
    {
        public ArcCurve(Arc arc) { Arc = arc; }

        /// <summary>The full circle, starting on world X from its centre.</summary>
        public ArcCurve(Circle circle)
        {
            var plane = Plane.WorldXY;
            plane.Origin = circle.Center;
            Arc = new Arc(plane, circle.Radius, 2 * Math.PI);
        }

        public Arc Arc { get; }

        internal override List<Piece> Pieces() => new List<Piece> { Piece.Curved(Arc) };
        public override Curve DuplicateCurve() => new ArcCurve(Arc);
    }

    public class PolyCurve : Curve
    {
        private readonly List<Curve> _segments = new List<Curve>();

        public int SegmentCount => _segments.Count;
        public Curve SegmentCurve(int index) => _segments[index];

        /// <summary>Adds the curve, as it is, as the next segment.</summary>
        public bool Append(Curve curve)
        {
            _segments.Add(curve);
            return true;
        }

        /// <summary>Closes a gap between the ends with a straight segment.</summary>
        public bool MakeClosed(double tolerance)
        {
            if (_segments.Count == 0) return false;
            if (!IsClosed) Append(new LineCurve(PointAtEnd, PointAtStart));
            return true;
        }

        internal override List<Piece> Pieces() => _segments.SelectMany(s => s.Pieces()).ToList();

        public override Curve DuplicateCurve()
        {
            var pc = new PolyCurve();
            foreach (var s in _segments) pc.Append(s.DuplicateCurve());
            return pc;
        }
    }
}
