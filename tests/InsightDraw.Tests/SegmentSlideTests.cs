/*
 * Checks SegmentSlide. After a typed index picks a polyline, each drag pressed on a segment moves
 * it sideways while its neighbours stretch to meet it, and the drags add up. An empty line adds
 * the result as a new object; Esc, or confirming without a drag, cancels.
 */
using Rhino.Commands;
using Rhino.Geometry;
using Xunit;

namespace InsightDraw.Tests
{
    public class SegmentSlideTests
    {
        [Fact]
        public void DraggingASegmentTrimsItsNeighboursAndConfirmAddsTheResult()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 10, 0, 10);

            // The segment at x 10 moves 3 to x 13, both neighbours lengthen to reach it, and
            // object 0 keeps its points.
            var (result, output) = Host.Run("SegmentSlide", "0", "drag 10,5 13,5", "");

            Assert.Equal(Result.Success, result);
            Assert.Contains("view: Slide: 3.00", output);
            Assert.Contains("Segment slide applied.", output);
            Assert.Equal("0,0 13,0 13,10 0,10", Host.Vertices(Host.Geometry(doc, 1)));
            Assert.Equal("0,0 10,0 10,10 0,10", Host.Vertices(Host.Geometry(doc, 0)));
        }

        [Fact]
        public void FirstSegmentOfAClosedPolylineMovesBothEndsAndDragsAddUp()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 6, 0, 6, 0, 0);

            // Moving the first segment down 2 and then 1 also moves the closing point, so the
            // curve stays closed at (0,-3).
            Host.Run("SegmentSlide", "0", "drag 5,0 5,-2", "drag 5,-2 5,-3", "");

            Assert.Equal("0,-3 10,-3 10,6 0,6 0,-3", Host.Vertices(Host.Geometry(doc, 1)));
        }

        [Fact]
        public void EndSegmentOfAnOpenPolylineMovesItsFreeEndStraightAcrossAndALongOneIsHitAnywhere()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 10);
            // The free start moves straight down to (0,-2), while (10,0) follows the next
            // segment's line to (10,-2).
            Host.Run("SegmentSlide", "0", "drag 5,0 5,-2", "");
            // 1000 pixels long: the press lies 50 pixels from any tenth of the segment.
            Host.Polyline(doc, 0, 0, 100, 0, 100, 10);
            Host.Run("SegmentSlide", "2", "drag 5,0 5,-3", "");

            Assert.Equal("0,-2 10,-2 10,10", Host.Vertices(Host.Geometry(doc, 1)));
            Assert.Equal("0,-3 100,-3 100,10", Host.Vertices(Host.Geometry(doc, 3)));
        }

        [Fact]
        public void NoDragEscAndASingleLine()
        {
            var doc = Host.NewDoc();
            Host.Polyline(doc, 0, 0, 10, 0, 10, 10);
            Host.Polyline(doc, 0, 0, 5, 0);

            var noDrag = Host.Run("SegmentSlide", "0", "");
            var escaped = Host.Run("SegmentSlide", "0", "drag 5,0 5,-2", "esc");
            // A two-point polyline fails with a message, and none of the three runs adds an
            // object.
            var line = Host.Run("SegmentSlide", "1");

            Assert.Equal(Result.Cancel, noDrag.result);
            Assert.Contains("SegmentSlide cancelled.", noDrag.output);
            Assert.Equal(Result.Cancel, escaped.result);
            Assert.Equal(Result.Failure, line.result);
            Assert.Contains("Could not convert selected curve to a polyline.", line.output);
            Assert.Equal(2, doc.Objects.Count);
        }
    }
}
