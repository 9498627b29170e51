/*
 * Checks PolyOffset. The first typed line picks the source object by index, then a distance, the
 * "b" option or a drag sets the offset, and an empty line confirms. Results are added after the
 * sources, so index 1 and up are offsets and the sources stay.
 */
using System.Linq;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace InsightDraw.Tests
{
    public class PolyOffsetTests
    {
        /// <summary>
        /// Offsets by 2 of the polyline (0,0) (10,0) (10,10), one away from its corner and one
        /// toward it.
        /// </summary>
        private const string Outside = "0,-2 12,-2 12,10", Inside = "0,2 8,2 8,10";

        /// <summary>
        /// Which sign picks which side isn't asserted; the two runs must put one curve on each
        /// side.
        /// </summary>
        [Fact]
        public void TypedDistanceOffsetsToTheSideItsSignPicks()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 10);

            var (result, output) = Host.Run("PolyOffset", "0", "2", "");
            Host.Run("PolyOffset", "0", "-2", "");

            Assert.Equal(Result.Success, result);
            Assert.Contains("Offset distance set to 2.00", output);
            Assert.Contains("1 offset curve(s) added.", output);
            var sides = new[] { Host.Vertices(Host.Geometry(doc, 1)), Host.Vertices(Host.Geometry(doc, 2)) };
            Assert.Contains(Outside, sides);
            Assert.Contains(Inside, sides);
        }

        [Fact]
        public void BothSidesAddsOneCurveOnEachSide()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 10);

            var output = Host.Run("PolyOffset", "0", "b", "2", "").output;

            Assert.Contains("Both sides: on", output);
            Assert.Contains("2 offset curve(s) added.", output);
            Assert.Equal(new[] { Inside, Outside }.OrderBy(s => s), new[] { Host.Vertices(Host.Geometry(doc, 1)), Host.Vertices(Host.Geometry(doc, 2)) }.OrderBy(s => s));
        }

        [Fact]
        public void DragOffsetsToTheSideDraggedToAndCtrlSnapsToTheFineStep()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 10);

            // Dragging the segment at x 10 out to x 13 gives 3 outward. A drag to x 7.3 with Ctrl
            // gives 3 inward, so 2.7 snaps to 3.
            var output = Host.Run("PolyOffset", "0", "drag 10,5 13,5", "").output;
            Host.Run("PolyOffset", "0", "drag 10,5 7.3,5 ctrl", "");
            // A polyline tilted 45° about x: its middle segment follows the cursor in the curve's plane.
            doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 10, 10), new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 10) }), null);
            // The cursor's 3 in y meets the 45° plane 3√2 ≈ 4.24 from the middle segment. Only x
            // and y are printed, so the end segments show 4.243 in x and the middle one shows -3
            // in y.
            var tilted = Host.Run("PolyOffset", "3", "drag 5,0 5,-3", "").output;

            Assert.Contains("view: Offset: 3.00", output);
            Assert.Equal("0,-3 13,-3 13,10", Host.Vertices(Host.Geometry(doc, 1)));
            Assert.Equal("0,3 7,3 7,10", Host.Vertices(Host.Geometry(doc, 2)));
            Assert.Contains("view: Offset: 4.24", tilted);
            Assert.Equal("-4.243,10 -4.243,-3 14.243,-3 14.243,10", Host.Vertices(Host.Geometry(doc, 4)));
        }

        [Fact]
        public void ClosedAndArcSourcesAndEnterWithNoDistance()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 6, 0, 6, 0, 0);
            doc.Objects.AddCurve(new ArcCurve(new Arc(new Point3d(0, 0, 0), new Point3d(5, 5, 0), new Point3d(10, 0, 0))), null);

            // Offsets by 1 turn the 10 by 6 rectangle into 12 by 8 (length 40) or 8 by 4 (24). The
            // half circle of radius 5 about (5,0) becomes radius 6 or 4.
            Host.Run("PolyOffset", "0", "1", "");
            Host.Run("PolyOffset", "1", "1", "");
            // Enter with no distance cancels and adds nothing, so four objects remain.
            var cancelled = Host.Run("PolyOffset", "0", "");

            var rect = Host.Geometry(doc, 2);
            Assert.True(rect.IsClosed);
            Assert.Contains(rect.GetLength(), new[] { 24.0, 40.0 });
            Assert.True(Host.Geometry(doc, 3).TryGetArc(out var arc, 0.01));
            Host.Near(new Point3d(5, 0, 0), arc.Center);
            Assert.Contains(arc.Radius, new[] { 4.0, 6.0 });
            Assert.Equal(Result.Cancel, cancelled.result);
            Assert.Contains("PolyOffset cancelled.", cancelled.output);
            Assert.Equal(4, doc.Objects.Count);
        }
    }
}
