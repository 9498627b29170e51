// Stand-in for Rhino's RhinoCommon SDK, written for this project: display conduits, the drawing
// pipeline, the plan viewport and mouse callbacks.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { Simple, RoundControlPoint }

    public class DisplayConduit
    {
        internal static readonly List<DisplayConduit> EnabledConduits = new List<DisplayConduit>();

        public bool Enabled
        {
            get => EnabledConduits.Contains(this);
            set
            {
                EnabledConduits.Remove(this);
                if (value) EnabledConduits.Add(this);
            }
        }

        /// <summary>
        /// This stub has only this overlay stage, while Rhino's DisplayConduit offers several
        /// overridable drawing stages.
        /// </summary>
        protected virtual void DrawOverlay(DrawEventArgs e) { }

        internal void Draw(DrawEventArgs e) => DrawOverlay(e);
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport) { Display = display; Viewport = viewport; }

        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
    }

    /// <summary>Keeps the texts drawn into it; geometry is not rendered.</summary>
    public class DisplayPipeline
    {
        internal readonly List<string> Texts = new List<string>();

        /// <summary>
        /// These draw calls do nothing in this stub, whereas Rhino draws the geometry in the
        /// viewport.
        /// </summary>
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) => Texts.Add(text);
        public void Draw2dLine(Point from, Point to, Color color, float thickness) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
    }

    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        /// <summary>The texts drawn by the last redraw, in drawing order.</summary>
        public List<string> Texts { get; internal set; } = new List<string>();
    }

    /// <summary>A plan view: 10 client pixels a world unit, world origin at client (400, 300), y up.</summary>
    public class RhinoViewport
    {
        internal const double Scale = 10, OriginX = 400, OriginY = 300;

        public Point2d WorldToClient(Point3d worldPoint)
            => new Point2d(OriginX + worldPoint.X * Scale, OriginY - worldPoint.Y * Scale);

        /// <summary>The vertical line through the client point, from high above to far below.</summary>
        public Line ClientToWorld(Point2d clientPoint)
        {
            double x = (clientPoint.X - OriginX) / Scale, y = (OriginY - clientPoint.Y) / Scale;
            return new Line(new Point3d(x, y, 1000), new Point3d(x, y, -1000));
        }

        public Line ClientToWorld(Point clientPoint) => ClientToWorld(new Point2d(clientPoint.X, clientPoint.Y));
    }
}

namespace Rhino.UI
{
    public enum MouseButton { None, Left, Right, Middle }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(Display.RhinoView view, Point viewportPoint, bool shift, bool ctrl)
        {
            View = view;
            ViewportPoint = viewportPoint;
            ShiftKeyDown = shift;
            CtrlKeyDown = ctrl;
        }

        public Display.RhinoView View { get; }
        public Point ViewportPoint { get; }
        /// <summary>
        /// This stub always reports Left, whereas Rhino reports the button that was actually used.
        /// </summary>
        public MouseButton MouseButton => MouseButton.Left;
        public bool ShiftKeyDown { get; }
        public bool CtrlKeyDown { get; }
        public bool Cancel { get; set; }
    }

    public class MouseCallback
    {
        internal static readonly List<MouseCallback> EnabledCallbacks = new List<MouseCallback>();

        public bool Enabled
        {
            get => EnabledCallbacks.Contains(this);
            set
            {
                EnabledCallbacks.Remove(this);
                if (value) EnabledCallbacks.Add(this);
            }
        }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }

        internal enum Kind { Down, Move, Up }

        /// <summary>Sends one left-button event to every enabled callback; true when one cancelled it.</summary>
        internal static bool Send(Kind kind, MouseCallbackEventArgs e)
        {
            foreach (var cb in EnabledCallbacks.ToArray())
            {
                if (kind == Kind.Down) cb.OnMouseDown(e);
                else if (kind == Kind.Move) cb.OnMouseMove(e);
                else cb.OnMouseUp(e);
            }
            return e.Cancel;
        }
    }
}
