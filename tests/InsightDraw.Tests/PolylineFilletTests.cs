/*
 * Checks PolylineFillet. The typed indices pick the polylines, "a" selects every handle, and a
 * number or a drag sets the radii of the selected handles. "r" resets, and an empty line adds one
 * result per polyline. Each result stores its point count, points and per-handle radii in its user
 * dictionary, and a later run on it reads them back.
 */
using System;
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace InsightDraw.Tests
{
    public class PolylineFilletTests
    {
        /// <summary>
        /// Gives -1 when the key is absent.
        /// </summary>
        private static double Stored(Rhino.RhinoDoc doc, int number, string key)
            => doc.Objects[number].Attributes.UserDictionary.GetDouble(key, -1);

        [Fact]
        public void SelectAllTypedRadiusAndConfirmAddsTheCurveWithItsStoredCorners()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 6, 0, 6, 0, 0);

            // The closed rectangle has five handles, with the closing point counted apart from the
            // start. Radius 2 at each right-angle corner cuts 2 from both legs: 32 − 16 straight
            // plus four quarter circles of 4π in total, over eight alternating segments.
            var (result, output) = Host.Run("PolylineFillet", "0", "a", "2", "");

            Assert.Equal(Result.Success, result);
            Assert.Contains("Radius set to 2.00 on 5 handle(s).", output);
            Assert.Contains("view: Radius: 2.00 | Radius: 2.00", output);
            Assert.Contains("1 filleted curve(s) added.", output);
            var pc = Assert.IsType<PolyCurve>(Host.Geometry(doc, 1));
            Assert.True(pc.IsClosed);
            Assert.Equal(8, pc.SegmentCount);
            Assert.Equal(16 + 4 * Math.PI, pc.GetLength(), 6);
            Assert.Equal(5, Stored(doc, 1, "PolylineFilletPointCount"));
            Assert.True(doc.Objects[1].Attributes.UserDictionary.TryGetPoint3d("PolylineFilletPt2", out var pt2));
            Host.Near(new Point3d(10, 6, 0), pt2);
            for (int i = 0; i < 5; i++) Assert.Equal(2, Stored(doc, 1, "PolylineFilletRadius" + i));
        }

        [Fact]
        public void RunningOnAFilletedCurveRestoresItsCornersAndResetGivesThePlainPolyline()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 6, 0, 6, 0, 0);
            Host.Run("PolylineFillet", "0", "a", "2", "");

            // Object 1 is the filleted curve, so its stored radii show again, and "r" adds the
            // plain 32-long rectangle as object 2.
            var output = Host.Run("PolylineFillet", "1", "r", "").output;

            Assert.Contains("view: Radius: 2.00 | Radius: 2.00", output);
            Assert.Contains("Reset to original.", output);
            var plain = Host.Geometry(doc, 2);
            Assert.True(plain.IsClosed);
            Assert.Equal(32, plain.GetLength(), 9);
        }

        [Fact]
        public void TypedRadiusIsClampedToTheCornerMaxAndNeedsASelection()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 6);

            // The first 5 comes before any selection and is refused. After "a", a 5 at the corner
            // between legs 10 and 6 is clamped to 3, while the start handle stays at 0.
            var output = Host.Run("PolylineFillet", "0", "5", "a", "5", "").output;

            Assert.Contains("No handles selected — click a handle or press A first.", output);
            Assert.Contains("view: Radius: 3.00", output);
            Assert.Equal(3, Stored(doc, 1, "PolylineFilletRadius1"));
            Assert.Equal(0, Stored(doc, 1, "PolylineFilletRadius0"));
        }

        [Fact]
        public void DraggingACornerAddsItsMoveAlongTheBisectorToItsRadiusAndShiftSnapsToTheCoarseStep()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 10);

            // The corner at (10,0) opens toward (-1,1). A drag to (8,2) moves √8 along that
            // bisector, so 0 becomes √8. With Shift the value stores 0, and from a set radius of 1
            // the drag to (9,1) adds √2.
            Host.Run("PolylineFillet", "0", "drag 10,0 8,2", "");
            Host.Run("PolylineFillet", "0", "drag 10,0 8,2 shift", "");
            Host.Run("PolylineFillet", "0", "a", "1", "drag 10,0 9,1", "");
            // A corner tilted 45° about x: the drag is measured in the plane of its edges.
            doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(0, 10, 10), new Point3d(0, 0, 0), new Point3d(10, 0, 0) }), null);
            // The drag ends on the corner's plane at (2,2,2). Its part along the bisector of
            // (1,0,0) and (0,1,1)/√2 is 2 + √2.
            Host.Run("PolylineFillet", "4", "drag 0,0 2,2", "");

            Assert.Equal(Math.Sqrt(8), Stored(doc, 1, "PolylineFilletRadius1"), 9);
            Assert.Equal(0, Stored(doc, 2, "PolylineFilletRadius1"));
            Assert.Equal(1 + Math.Sqrt(2), Stored(doc, 3, "PolylineFilletRadius1"), 9);
            Assert.Equal(2 + Math.Sqrt(2), Stored(doc, 5, "PolylineFilletRadius1"), 9);
        }

        [Fact]
        public void DragOnASecondPolylineIsClampedByItsFilletedNeighbourAndMovesEverySelectedCorner()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 10);
            Host.Polyline(doc, 20, 0, 30, 0, 30, 10, 20, 10);

            // Radius 5 goes on (30,10), and the drag at (30,0) is clamped by that fillet.
            // Ctrl-click then adds (10,0), so the last drag gives both corners one value. Object 2
            // is the first polyline's result and object 3 the second's.
            var (result, output) = Host.Run("PolylineFillet", "0 1",
                "click 30,10", "5", "click 30,0", "drag 30,0 24,6", "click 10,0 ctrl", "drag 30,0 23,7", "");

            // 99.9% of the 10-long shared edge less the neighbour's setback of 5.
            Assert.Contains("view: Radius: 4.99 | Radius: 5.00", output);
            Assert.Contains("2 filleted curve(s) added.", output);
            double dragged = Stored(doc, 3, "PolylineFilletRadius1");
            Assert.InRange(dragged, 0.1, 4.99);
            Assert.Equal(dragged, Stored(doc, 2, "PolylineFilletRadius1"), 9);
            Assert.Equal(5, Stored(doc, 3, "PolylineFilletRadius2"));
        }
    }
}
