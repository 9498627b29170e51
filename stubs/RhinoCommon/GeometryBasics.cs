// Stand-in for Rhino's RhinoCommon SDK, written for this project: points, vectors, lines, planes, polylines, arcs and circles.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        private const double UnsetValue = -1.23432101234321e+308;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Unset => new Point3d(UnsetValue, UnsetValue, UnsetValue);
        public bool IsValid => X != UnsetValue && Y != UnsetValue && Z != UnsetValue
            && !double.IsNaN(X + Y + Z) && !double.IsInfinity(X + Y + Z);

        public double DistanceTo(Point3d other) => (other - this).Length;

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);

        public override string ToString() => string.Join(",", Format(X), Format(Y), Format(Z));

        private static string Format(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }

        public double X { get; set; }
        public double Y { get; set; }

        public double DistanceTo(Point2d other) => Math.Sqrt((other.X - X) * (other.X - X) + (other.Y - Y) * (other.Y - Y));
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d Unset => new Vector3d(Point3d.Unset.X, Point3d.Unset.X, Point3d.Unset.X);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Scales to length 1; a zero (or unset) vector is left alone and gives false.</summary>
        public bool Unitize()
        {
            double len = Length;
            if (len < 1e-300 || this == Unset || double.IsInfinity(len)) return false;
            X /= len; Y /= len; Z /= len;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
            => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        /// <summary>The dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector3d v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);

        internal Vector3d Unit() { var v = this; v.Unitize(); return v; }
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Vector3d Direction => To - From;

        public Point3d PointAt(double t) => From + Direction * t;

        /// <summary>Parameter of the closest point on the unbounded line.</summary>
        public double ClosestParameter(Point3d p)
        {
            double len2 = Direction * Direction;
            return len2 > 0 ? ((p - From) * Direction) / len2 : 0.0;
        }
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }

        public Point3d Position { get; }
        public Vector3d Direction { get; }

        public Point3d PointAt(double t) => Position + Direction * t;
    }

    public struct Plane
    {
        /// <summary>A plane through origin with the given normal; its X axis follows world X where it can.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            normal.Unitize();
            Vector3d x = Math.Abs(normal.Z) > 0.9
                ? new Vector3d(1, 0, 0) - normal * normal.X
                : Vector3d.CrossProduct(Vector3d.ZAxis, normal);
            x.Unitize();
            Origin = origin;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(normal, x);
            ZAxis = normal;
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;

        public static Plane WorldXY => new Plane(new Point3d(0, 0, 0), Vector3d.ZAxis);

        /// <summary>
        /// Fits a plane through ordered points: their centroid, with the normal of the loop they trace
        /// (Newell's method). False when the points lie on one line.
        /// </summary>
        public static bool FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            // Returns a bool, where Rhino's FitPlaneToPoints returns a PlaneFitResult.
            var pts = new List<Point3d>(points);
            var n = NewellNormal(pts);
            plane = WorldXY;
            if (pts.Count < 3 || !n.Unitize()) return false;
            double x = 0, y = 0, z = 0;
            foreach (var p in pts) { x += p.X; y += p.Y; z += p.Z; }
            plane = new Plane(new Point3d(x / pts.Count, y / pts.Count, z / pts.Count), n);
            return true;
        }

        /// <summary>Twice the signed area vector of the closed loop through the points.</summary>
        internal static Vector3d NewellNormal(IList<Point3d> pts)
        {
            var n = new Vector3d(0, 0, 0);
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            return n;
        }
    }

    /// <summary>A list of points; closed when it has at least 4 points and the last equals the first.</summary>
    public class Polyline : List<Point3d>
    {
        /// <summary>
        /// Derives from List&lt;Point3d&gt;, where Rhino's Polyline derives from Point3dList, so
        /// only the List members and those below are available here.
        /// </summary>
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        public bool IsClosed => Count >= 4 && this[0] == this[Count - 1];
        public int SegmentCount => Math.Max(0, Count - 1);

        public Line SegmentAt(int index) => new Line(this[index], this[index + 1]);
        public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
    }

    /// <summary>
    /// An arc of a circle: centred at Plane.Origin, starting on Plane.XAxis and turning by Angle
    /// radians towards Plane.YAxis.
    /// </summary>
    public struct Arc
    {
        internal Arc(Plane plane, double radius, double angle) { Plane = plane; Radius = radius; Angle = angle; }

        /// <summary>The arc from a through b to c; not valid when the points are collinear.</summary>
        public Arc(Point3d a, Point3d b, Point3d c)
        {
            Vector3d u = b - a, v = c - a, w = Vector3d.CrossProduct(u, v);
            double w2 = w * w;
            if (w2 < 1e-24 * (u * u) * (v * v) || w2 == 0) { this = Unset; return; }
            var centre = a + (Vector3d.CrossProduct(v, w) * (u * u) + Vector3d.CrossProduct(w, u) * (v * v)) / (2 * w2);
            var x = (a - centre).Unit();
            var n = w.Unit();
            var plane = new Plane { Origin = centre, XAxis = x, YAxis = Vector3d.CrossProduct(n, x), ZAxis = n };
            var toC = c - centre;
            double angle = Math.Atan2(toC * plane.YAxis, toC * plane.XAxis);
            if (angle <= 0) angle += 2 * Math.PI;
            this = new Arc(plane, (a - centre).Length, angle);
        }

        public static Arc Unset => new Arc(new Plane { Origin = Point3d.Unset }, 0, 0);

        public Plane Plane { get; }
        public double Radius { get; }
        public double Angle { get; }
        public Point3d Center => Plane.Origin;
        public double Length => Radius * Angle;
        public bool IsValid => Radius > 0 && Angle > 0 && Center.IsValid;

        internal Point3d PointAtAngle(double a) => Center + Plane.XAxis * (Radius * Math.Cos(a)) + Plane.YAxis * (Radius * Math.Sin(a));
        internal Vector3d TangentAtAngle(double a) => Plane.YAxis * Math.Cos(a) - Plane.XAxis * Math.Sin(a);
    }

    public struct Circle
    {
        /// <summary>
        /// Holds only a centre and a radius, with no plane and neither one settable, unlike Rhino's
        /// Circle, whose Plane, Center and Radius can all be set.
        /// </summary>
        public Circle(Point3d center, double radius) { Center = center; Radius = radius; }

        public Point3d Center { get; }
        public double Radius { get; }
    }
}
