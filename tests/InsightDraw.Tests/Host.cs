using System;
using System.IO;
using System.Linq;
using InsightDraw.Commands;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;
using Xunit;

// The stand-in's active document, conduits, mouse callbacks and input are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InsightDraw.Tests
{
    /// <summary>Does the host's part for the tests: a fresh document, the plug-in loaded, typed lines.</summary>
    internal static class Host
    {
        public static RhinoDoc NewDoc(UnitSystem units = UnitSystem.Millimeters)
        {
            if (Command.GetCommandNames().Length == 0)
                PlugIn.LoadPlugIn(typeof(InsightDrawPlugin).Assembly, out _);
            return RhinoDoc.ActiveDoc = new RhinoDoc { ModelUnitSystem = units };
        }

        public static Curve Polyline(RhinoDoc doc, params double[] xy)
        {
            var pts = Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0));
            doc.Objects.AddCurve(new PolylineCurve(pts), null);
            return Geometry(doc, doc.Objects.Count - 1);
        }

        public static Curve Geometry(RhinoDoc doc, int number) => (Curve)doc.Objects[number].Geometry;

        /// <summary>Runs a command by name with the user's typed lines; gives its result and what it printed.</summary>
        public static (Result result, string output) Run(string command, params string[] lines)
        {
            var stdout = Console.Out;
            var output = new StringWriter();
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            Console.SetOut(output);
            try
            {
                Assert.True(Command.TryRun(command, out var result));
                return (result, output.ToString());
            }
            finally { Console.SetOut(stdout); }
        }

        /// <summary>A polyline's vertices as "x,y x,y …".</summary>
        public static string Vertices(Curve curve)
        {
            Assert.True(curve.TryGetPolyline(out var pl));
            return string.Join(" ", pl.Select(p => $"{p.X:0.###},{p.Y:0.###}"));
        }

        public static void Near(Point3d expected, Point3d actual)
            => Assert.True(expected.DistanceTo(actual) < 1e-6, $"expected {expected}, got {actual}");
    }
}
