/*
 * End-to-end tests of the ExtendEnd command, driven through Host. Each test makes a fresh document
 * and adds a curve. It then runs the command with scripted command-line lines: an object number,
 * drag lines, the m key, a typed number, an empty line or esc. Finally it checks the result, the
 * printed output and the curves in the document.
 */
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace InsightDraw.Tests
{
    public class ExtendEndTests
    {
        [Fact]
        public void DraggingTheEndAndConfirmingAddsTheExtendedCurve()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0);

            // Dragging the end point (10,0) to (15,0) adds 5, which the view shows as +5.00; the
            // empty line then confirms.
            var (result, output) = Host.Run("ExtendEnd", "0", "drag 10,0 15,0", "");

            Assert.Equal(Result.Success, result);
            Assert.Contains("view: [ TANGENT ] | +5.00", output);
            Assert.Contains("Extension added.", output);
            var added = Host.Geometry(doc, 1);
            Host.Near(new Point3d(0, 0, 0), added.PointAtStart);
            Host.Near(new Point3d(15, 0, 0), added.PointAtEnd);
            // The new curve is object 1, and the original object 0 keeps its length of 10.
            Assert.Equal(10.0, Host.Geometry(doc, 0).GetLength(), 9);
        }

        [Fact]
        public void StartHandleExtendsBackwardsAndDragsAddUpThroughAModeChange()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0);

            // A mode change after the drags keeps the locked-in length.
            Host.Run("ExtendEnd", "0", "drag 0,0 -3,0", "drag -3,0 -5,0", "m", "");

            // The two drags add 3 and then 2 past the start, 5 in all, so the new start is at
            // (-5,0).
            Host.Near(new Point3d(-5, 0, 0), Host.Geometry(doc, 1).PointAtStart);
        }

        [Fact]
        public void ArcEndFollowsItsCircleOrAfterMGoesOnStraight()
        {
            var doc = Host.NewDoc();
            // The arc from (0,0) through (5,5) to (10,0) is a half circle about (5,0) with radius
            // 5, so it is 5π long.
            doc.Objects.AddCurve(new ArcCurve(new Arc(new Point3d(0, 0, 0), new Point3d(5, 5, 0), new Point3d(10, 0, 0))), null);

            Host.Run("ExtendEnd", "0", "drag 10,0 10,-3", "");
            // The first run follows the circle for 3 more. The second run switches to a straight
            // extension with m, so its curve is the same half circle plus a 3-long straight
            // segment ending at (10,-3).
            var output = Host.Run("ExtendEnd", "0", "m", "drag 10,0 10,-3", "").output;

            Assert.True(Host.Geometry(doc, 1).TryGetArc(out var arc, 0.01));
            Assert.Equal(5.0, arc.Radius, 9);
            Assert.Equal(5 * System.Math.PI + 3, arc.Length, 9);
            Assert.Contains("Mode: Line", output);
            var line = Host.Geometry(doc, 2);
            Host.Near(new Point3d(10, -3, 0), line.PointAtEnd);
            Assert.Equal(5 * System.Math.PI + 3, line.GetLength(), 9);
        }

        [Fact]
        public void ClosedCurveTypedNumberAndEsc()
        {
            var doc = Host.NewDoc();
            // Four points whose last equals the first make a closed polyline, which the command
            // refuses.
            Host.Polyline(doc, 0, 0, 5, 0, 5, 5, 0, 0);

            var closed = Host.Run("ExtendEnd", "0");
            Host.Polyline(doc, 0, 0, 5, 0);
            var escaped = Host.Run("ExtendEnd", "1", "drag 5,0 8,0", "4", "esc");

            Assert.Equal(Result.Failure, closed.result);
            Assert.Contains("Cannot extend a closed curve.", closed.output);
            Assert.Equal(Result.Cancel, escaped.result);
            Assert.Contains("Typed extension length coming soon.", escaped.output);
            Assert.Contains("ExtendEnd cancelled.", escaped.output);
            // Only the two polylines remain, so neither the refused run nor the cancelled one
            // added a curve.
            Assert.Equal(2, doc.Objects.Count);
        }
    }
}
