/*
 * Checks the Inspect command through typed cursor lines. Each move hovers a point, and the
 * measurement for what lies under it appears in the output after "view:". Esc ends with Cancel and
 * a click ends with Success, in the units of the document each test makes.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace InsightDraw.Tests
{
    public class InspectTests
    {
        /// <summary>A 10 by 10 box, 5 high, over x 0 to 10, y 20 to 30.</summary>
        private static Extrusion Box()
            => Extrusion.Create(new PolylineCurve(new[] { new Point3d(0, 20, 0), new Point3d(10, 20, 0), new Point3d(10, 30, 0), new Point3d(0, 30, 0), new Point3d(0, 20, 0) }), 5, true);

        /// <summary>
        /// The arc through (20,0), (25,5) and (30,0) is a half circle about (25,0), so R is 5 and L
        /// is 5π ≈ 15.71.
        /// </summary>
        [Fact]
        public void HoveringAnArcShowsItsRadiusAndLength()
        {
            var doc = Host.NewDoc(UnitSystem.Meters);
            Host.Polyline(doc, 0, 0, 10, 0, 10, 10);
            doc.Objects.AddCurve(new ArcCurve(new Arc(new Point3d(20, 0, 0), new Point3d(25, 5, 0), new Point3d(30, 0, 0))), null);

            var (result, output) = Host.Run("Inspect", "move 25,5.2", "esc");

            Assert.Equal(Result.Cancel, result);
            Assert.Contains("view: R 5.00   L 15.71", output);
        }

        /// <summary>
        /// The capped top is 10 by 10, which is 100 m² in metres; in inches it is 100/144 ≈ 0.69
        /// ft².
        /// </summary>
        [Fact]
        public void HoveringABoxTopShowsTheFaceAreaAndAClickEndsWithSuccess()
        {
            Host.NewDoc(UnitSystem.Meters).Objects.AddExtrusion(Box());
            var inMetres = Host.Run("Inspect", "move 5,25", "click 40,40");
            Host.NewDoc(UnitSystem.Inches).Objects.AddExtrusion(Box());
            var inInches = Host.Run("Inspect", "move 5,25", "");

            Assert.Equal(Result.Success, inMetres.result);
            Assert.Contains("view: 100.00 m²", inMetres.output);
            Assert.Contains("view: 0.69 ft²", inInches.output);
        }

        /// <summary>
        /// At 0.5 from the x 0 edge, the edge's length 10 is shown; at the centre, the face area is
        /// shown.
        /// </summary>
        [Fact]
        public void AnEdgeNearTheCursorWinsOverTheFaceBehindIt()
        {
            Host.NewDoc(UnitSystem.Meters).Objects.AddBrep(Box().ToBrep());

            var output = Host.Run("Inspect", "move 0.5,25", "move 5,25", "esc").output;

            Assert.Contains("view: 10.00\n", output.Replace("\r", ""));
            Assert.Contains("view: 100.00 m²", output);
        }
    }
}
