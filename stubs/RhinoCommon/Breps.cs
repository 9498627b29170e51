// Stand-in for Rhino's RhinoCommon SDK, written for this project: breps of planar polygon faces,
// extrusions, render meshes, mesh-ray hits and areas.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>A solid or surface made of planar polygon faces, each outline a closed polyline.</summary>
    public class Brep : GeometryBase
    {
        internal Brep(IEnumerable<Polyline> outlines)
        {
            Faces = outlines.Select(o => new BrepFace(o)).ToList();
            Edges = new List<BrepEdge>();
            foreach (var face in Faces)
                for (int i = 0; i < face.Outline.SegmentCount; i++)
                {
                    var seg = face.Outline.SegmentAt(i);
                    bool shared = Edges.Any(e => (e.Line.From == seg.From && e.Line.To == seg.To) || (e.Line.From == seg.To && e.Line.To == seg.From));
                    if (!shared) Edges.Add(new BrepEdge(seg));
                }
        }

        public List<BrepFace> Faces { get; }
        /// <summary>Each edge once, however many faces share it.</summary>
        public List<BrepEdge> Edges { get; }
    }

    public class BrepFace
    {
        internal BrepFace(Polyline outline)
        {
            Outline = outline;
            Loops = new List<BrepLoop> { new BrepLoop(outline) };
        }

        internal Polyline Outline { get; }
        public List<BrepLoop> Loops { get; }

        /// <summary>This face alone as a brep.</summary>
        public Brep DuplicateFace(bool duplicateMeshes) => new Brep(new[] { new Polyline(Outline) });
    }

    public class BrepLoop
    {
        private readonly Polyline _outline;

        internal BrepLoop(Polyline outline) { _outline = outline; }

        public Curve To3dCurve() => new PolylineCurve(_outline);
    }

    public class BrepEdge : Curve
    {
        internal BrepEdge(Line line) { Line = line; }

        internal Line Line { get; }

        internal override List<Piece> Pieces() => new List<Piece> { Piece.Line(Line.From, Line.To) };
        public override Curve DuplicateCurve() => new LineCurve(Line.From, Line.To);
    }

    public class Extrusion : GeometryBase
    {
        private readonly Polyline _profile;
        private readonly Vector3d _height;
        private readonly bool _cap;

        private Extrusion(Polyline profile, Vector3d height, bool cap) { _profile = profile; _height = height; _cap = cap; }

        /// <summary>
        /// Extrudes a closed planar polyline along its plane's normal by height; null for any other
        /// profile.
        /// </summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (!planarCurve.IsClosed || !planarCurve.TryGetPolyline(out var profile)) return null;
            if (!planarCurve.TryGetPlane(out var plane, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001)) return null;
            return new Extrusion(profile, plane.Normal * height, cap);
        }

        /// <summary>The side faces and, when capped, the bottom and top.</summary>
        public Brep ToBrep()
        {
            var top = new Polyline(_profile.Select(p => p + _height));
            var faces = new List<Polyline>();
            for (int i = 0; i < _profile.SegmentCount; i++)
                faces.Add(new Polyline { _profile[i], _profile[i + 1], top[i + 1], top[i], _profile[i] });
            if (_cap) { faces.Add(new Polyline(_profile)); faces.Add(top); }
            return new Brep(faces);
        }
    }

    public class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
    }

    /// <summary>A triangle mesh.</summary>
    public class Mesh
    {
        internal readonly List<Point3d[]> Triangles = new List<Point3d[]>();

        /// <summary>One mesh per face, in face order, each face cut into triangles.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
            => brep.Faces.Select(f => Triangulate(f.Outline)).ToArray();

        /// <summary>Ear clipping of a planar polygon in its own plane.</summary>
        private static Mesh Triangulate(Polyline outline)
        {
            var mesh = new Mesh();
            var pts = outline.Take(outline.Count - 1).ToList();
            var n = Plane.NewellNormal(pts);
            if (!n.Unitize()) return mesh;
            while (pts.Count >= 3)
            {
                bool clipped = false;
                for (int i = 0; i < pts.Count && !clipped; i++)
                {
                    Point3d a = pts[(i + pts.Count - 1) % pts.Count], b = pts[i], c = pts[(i + 1) % pts.Count];
                    if (Vector3d.CrossProduct(b - a, c - b) * n <= 0) continue;
                    if (pts.Any(p => p != a && p != b && p != c && Inside(p, a, b, c, n))) continue;
                    mesh.Triangles.Add(new[] { a, b, c });
                    pts.RemoveAt(i);
                    clipped = true;
                }
                if (!clipped) break;
            }
            return mesh;
        }

        private static bool Inside(Point3d p, Point3d a, Point3d b, Point3d c, Vector3d n)
            => Vector3d.CrossProduct(b - a, p - a) * n >= 0 && Vector3d.CrossProduct(c - b, p - b) * n >= 0
               && Vector3d.CrossProduct(a - c, p - c) * n >= 0;
    }

    public class AreaMassProperties
    {
        private AreaMassProperties(double area) { Area = area; }

        public double Area { get; }

        /// <summary>The sum of the brep's face areas.</summary>
        public static AreaMassProperties Compute(Brep brep)
            => new AreaMassProperties(brep.Faces.Sum(f => Plane.NewellNormal(f.Outline).Length / 2));
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>
        /// The ray parameter of the nearest hit in front of the ray, negative on a miss; faceIds holds
        /// the triangle hit.
        /// </summary>
        public static double MeshRay(Mesh mesh, Ray3d ray, out int[] meshFaceIndices)
        {
            double best = -1;
            meshFaceIndices = new int[0];
            for (int i = 0; i < mesh.Triangles.Count; i++)
            {
                var tri = mesh.Triangles[i];
                Vector3d e1 = tri[1] - tri[0], e2 = tri[2] - tri[0];
                var p = Vector3d.CrossProduct(ray.Direction, e2);
                double det = e1 * p;
                if (Math.Abs(det) < 1e-12) continue;
                var s = ray.Position - tri[0];
                double u = (s * p) / det;
                var q = Vector3d.CrossProduct(s, e1);
                double v = (ray.Direction * q) / det;
                double t = (e2 * q) / det;
                if (u < 0 || v < 0 || u + v > 1 || t < 0) continue;
                if (best < 0 || t < best) { best = t; meshFaceIndices = new[] { i }; }
            }
            return best;
        }
    }
}
