/*
 * Tests for the polyline fillet builder, the unit-based snap steps and area labels, and the
 * typed-number prompt. The fillet tests turn x,y pairs into flat polylines, get the per-corner
 * data, set radii on it and check the curve that comes back. The prompt tests feed typed lines
 * through a StringReader set as Console.In, which the stub command line reads, and capture
 * Console.Out to check what was printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InsightDraw.Core;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace InsightDraw.Tests
{
    public class FilletGeometryTests
    {
        /// <summary>
        /// Pairs the values as x,y of points on z = 0, so Poly(0, 0, 10, 0) gives (0,0,0) and
        /// (10,0,0); integer halving drops an odd trailing value.
        /// </summary>
        private static Polyline Poly(params double[] xy)
            => new Polyline(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));

        [Fact]
        public void OpenEndsAreIneligibleAndMaxRadiusIsHalfTheShorterEdge()
        {
            // The open polyline's end corners can't be filleted. Corner 1 at (10,0) sits between
            // edges 10 and 6 long, so its expected max is 6 / 2 = 3. Corner 2 at (10,6) sits
            // between edges 6 and 3 long, which gives 1.5.
            var corners = FilletGeometry.BuildCorners(Poly(0, 0, 10, 0, 10, 6, 7, 6));
            Assert.Equal(new[] { false, true, true, false }, corners.Select(c => c.IsEligible));
            Assert.Equal(3.0, corners[1].MaxRadius, 9);
            Assert.Equal(1.5, corners[2].MaxRadius, 9);
        }

        [Fact]
        public void ClosedRectangleWithRadiusTwoGivesFourLinesAndFourArcs()
        {
            // The last point repeats the first and there are at least four points, so the polyline
            // counts as closed.
            var rect = Poly(0, 0, 10, 0, 10, 6, 0, 6, 0, 0);
            var corners = FilletGeometry.BuildCorners(rect);
            foreach (var c in corners) c.Radius = 2;

            var pc = Assert.IsType<PolyCurve>(FilletGeometry.BuildFilletedCurve(rect, corners));
            Assert.True(pc.IsClosed);
            // Four shortened edges and four corner arcs make 8 segments.
            Assert.Equal(8, pc.SegmentCount);
            var arcs = Enumerable.Range(0, 8).Select(i => pc.SegmentCurve(i)).OfType<ArcCurve>().ToList();
            Assert.Equal(4, arcs.Count);
            Assert.All(arcs, a => Assert.Equal(2.0, a.Arc.Radius, 6));
            // Each edge loses 2 at both ends: (10 − 4) · 2 + (6 − 4) · 2 = 16. The four quarter
            // arcs of radius 2 make one full circle, 2π · 2 = 4π.
            Assert.Equal(16 + 4 * Math.PI, pc.GetLength(), 6);
        }

        [Fact]
        public void SetbacksThatOverrunASharedEdgeAreReducedToFitIt()
        {
            var poly = Poly(0, 0, 10, 0, 10, 3, 0, 3);
            var corners = FilletGeometry.BuildCorners(poly);
            // Both corners sit on the edge from (10,0) to (10,3), which is 3 long, and together
            // ask for 3 + 2 = 5 of it.
            corners[1].Radius = 3;
            corners[2].Radius = 2;

            Assert.NotNull(FilletGeometry.BuildFilletedCurve(poly, corners));
            // Right angles: each setback equals its radius, and both must fit on the 3-long edge.
            Assert.Equal(3.0, corners[1].Radius, 9);
            // Corner 1 is asserted to stay at 3, so this can only hold if corner 2 is brought down
            // to 0 or below.
            Assert.True(corners[1].Radius + corners[2].Radius <= 3.0);

            // A sharp corner at its max radius next to an open end: its setback alone overruns the edge.
            var sharp = Poly(0, 0, 10, 0, 0, 3);
            var sharpCorners = FilletGeometry.BuildCorners(sharp);
            sharpCorners[1].Radius = sharpCorners[1].MaxRadius;
            var curve = FilletGeometry.BuildFilletedCurve(sharp, sharpCorners);
            // The corner at (10,0) has an interior angle near 16.7°. A fillet tangent to both
            // edges there sets back r / tan(8.35°), about 6.8 · r, so any radius above roughly 1.5
            // overruns the 10-long edge. Even so, the open ends must not move.
            Assert.Equal(0.0, curve.PointAtStart.DistanceTo(new Point3d(0, 0, 0)), 9);
            Assert.Equal(0.0, curve.PointAtEnd.DistanceTo(new Point3d(0, 3, 0)), 9);
        }

        [Fact]
        public void CoincidentPointsGiveNull()
        {
            // Three copies of one point: the expected result is null rather than an exception.
            var poly = Poly(1, 1, 1, 1, 1, 1);
            Assert.Null(FilletGeometry.BuildFilletedCurve(poly, FilletGeometry.BuildCorners(poly)));
        }
    }

    public class UnitHelperTests
    {
        /// <summary>
        /// A document with only its unit system set; the helpers read nothing else from it in these
        /// tests.
        /// </summary>
        private static RhinoDoc Doc(UnitSystem units) => new RhinoDoc { ModelUnitSystem = units };

        [Fact]
        public void SnapStepsFollowTheModelUnits()
        {
            // Feet give a fine step of one inch (1/12 ft). A document with no units gives zero for
            // both steps.
            var expected = new Dictionary<UnitSystem, (double coarse, double fine)>
            {
                [UnitSystem.Millimeters] = (10, 1), [UnitSystem.Centimeters] = (1, 0.1), [UnitSystem.Meters] = (0.1, 0.01),
                [UnitSystem.Feet] = (1, 1 / 12.0), [UnitSystem.Inches] = (1, 0.125), [UnitSystem.None] = (0, 0),
            };
            foreach (var kv in expected)
            {
                Assert.Equal(kv.Value.coarse, UnitHelper.GetCoarseSnapIncrement(Doc(kv.Key)), 9);
                Assert.Equal(kv.Value.fine, UnitHelper.GetFineSnapIncrement(Doc(kv.Key)), 9);
            }
        }

        [Fact]
        public void AreasShowInSquareMetresOrSquareFeet()
        {
            // 1 m² is 1,000,000 mm², so 2,500,000 gives 2.50 m². 1 ft² is 144 in², so 288 gives
            // 2.00 ft². With no units the area gets two decimals and no unit.
            Assert.Equal("2.50 m²", UnitHelper.FormatArea(Doc(UnitSystem.Millimeters), 2500000));
            Assert.Equal("2.00 ft²", UnitHelper.FormatArea(Doc(UnitSystem.Inches), 288));
            Assert.Equal("12.50", UnitHelper.FormatArea(Doc(UnitSystem.None), 12.5));
        }
    }

    public class NumericInputOverlayTests
    {
        /// <summary>
        /// Console.In is left on the StringReader after the call, and each Capture sets its own
        /// before reading.
        /// </summary>
        private static (bool ok, double value, string output) Capture(string typed)
        {
            var stdout = Console.Out;
            var output = new StringWriter();
            Console.SetIn(new StringReader(typed));
            Console.SetOut(output);
            try
            {
                // The tests below show 0.0 acting as the lower limit and 1.0 as the value an empty
                // line takes.
                bool ok = NumericInputOverlay.TryCapture("Radius", 1.0, 0.0, out double value);
                return (ok, value, output.ToString());
            }
            finally { Console.SetOut(stdout); }
        }

        [Fact]
        public void TypedNumberEmptyLineAndEsc()
        {
            Assert.Equal((true, 2.5), Pair(Capture("2.5\n")));
            Assert.Equal((true, 1.0), Pair(Capture("\n")));
            // Esc reports failure and still leaves the default, 1.0, in the out value.
            Assert.Equal((false, 1.0), Pair(Capture("esc\n")));
        }

        [Fact]
        public void NumberUnderTheLowerLimitIsRefusedAndAskedAgain()
        {
            // The -1 is refused with a message and the prompt is asked again; the 3 on the next
            // line is accepted.
            var r = Capture("-1\n3\n");
            Assert.Equal((true, 3.0), Pair(r));
            Assert.Contains("at least 0", r.output);
        }

        private static (bool, double) Pair((bool ok, double value, string output) r) => (r.ok, r.value);
    }
}
