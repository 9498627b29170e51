// Stand-in for Rhino's RhinoCommon SDK, written for this project: the Get… classes, reading the
// user's typed lines from standard input as ../../README.md describes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino.Input
{
    public enum GetResult { NoResult, Cancel, Nothing, Number, Point, String, Object }

    /// <summary>The command line: prints a prompt, reads the next line and echoes it.</summary>
    internal static class CommandLine
    {
        /// <summary>The typed line, trimmed; null for Esc (typed, or the end of input).</summary>
        internal static string Read(string prompt)
        {
            Console.Write(prompt + ": ");
            var line = Console.In.ReadLine();
            Console.WriteLine(line ?? "esc");
            line = line?.Trim();
            return line == null || line.Equals("esc", StringComparison.OrdinalIgnoreCase) ? null : line;
        }

        internal static bool TryNumber(string text, out double value)
            => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>"x,y" or "x,y,z" in world units.</summary>
        internal static bool TryPoint(string text, out Point3d point)
        {
            point = Point3d.Unset;
            var parts = text.Split(',');
            var v = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return false;
            for (int i = 0; i < parts.Length; i++)
                if (!TryNumber(parts[i], out v[i])) return false;
            point = new Point3d(v[0], v[1], v[2]);
            return true;
        }
    }
}

namespace Rhino.Input.Custom
{
    public class GetObject
    {
        private string _prompt = "Select object";
        private readonly List<ObjRef> _picked = new List<ObjRef>();
        private Result _result = Result.Cancel;

        public ObjectType GeometryFilter { get; set; }
        public int ObjectCount => _picked.Count;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;
        /// <summary>
        /// The empty body means preselected objects are never used, where Rhino lets objects
        /// selected before the command satisfy the get.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }
        public Result CommandResult() => _result;
        public ObjRef Object(int index) => _picked[index];

        public GetResult Get() => Pick(1, 1);
        public GetResult GetMultiple(int minimumNumber, int maximumNumber) => Pick(minimumNumber, maximumNumber);

        /// <summary>
        /// Reads object numbers separated by spaces, refusing numbers that name no object or one
        /// that fails the filter; the first maximumNumber are taken (all when it is 0).
        /// </summary>
        private GetResult Pick(int minimumNumber, int maximumNumber)
        {
            var objects = RhinoDoc.ActiveDoc.Objects;
            while (true)
            {
                _picked.Clear();
                var line = CommandLine.Read(_prompt);
                if (string.IsNullOrEmpty(line)) { _result = Result.Cancel; return GetResult.Cancel; }
                string refused = null;
                foreach (var word in line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!int.TryParse(word, out int n) || n < 0 || n >= objects.Count) { refused = $"No object {word}."; break; }
                    if (!Passes(objects[n].Geometry)) { refused = $"Object {n} is not a {GeometryFilter}."; break; }
                    if (maximumNumber == 0 || _picked.Count < maximumNumber) _picked.Add(new ObjRef(objects[n]));
                }
                if (refused == null && _picked.Count < minimumNumber) refused = $"Select at least {minimumNumber} object(s).";
                if (refused == null) { _result = Result.Success; return GetResult.Object; }
                RhinoApp.WriteLine(refused);
            }
        }

        private bool Passes(GeometryBase geometry)
        {
            if (GeometryFilter == ObjectType.None) return true;
            var type = geometry is Curve ? ObjectType.Curve : geometry is Brep ? ObjectType.Brep : ObjectType.Extrusion;
            return (GeometryFilter & type) != 0;
        }
    }

    public class GetPointDrawEventArgs : EventArgs
    {
        internal GetPointDrawEventArgs(Point3d currentPoint) { CurrentPoint = currentPoint; }

        public Point3d CurrentPoint { get; }
    }

    public class GetPoint
    {
        private string _prompt = "Pick a point";
        private bool _acceptNothing, _acceptString, _acceptNumber;
        private double _number;
        private string _string;

        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;
        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        public void AcceptString(bool enable) => _acceptString = enable;
        /// <summary>
        /// acceptZero is ignored, so an accepted number may be 0; in Rhino, passing false makes a
        /// typed 0 unacceptable.
        /// </summary>
        public void AcceptNumber(bool enable, bool acceptZero) => _acceptNumber = enable;
        public double Number() => _number;
        public string StringResult() => _string;

        /// <summary>
        /// Reads lines until one gives a result. Mouse lines (move, drag, click) go to the enabled
        /// mouse callbacks; a click that no callback cancels returns its point.
        /// </summary>
        public GetResult Get()
        {
            while (true)
            {
                var line = CommandLine.Read(_prompt);
                if (line == null) return GetResult.Cancel;
                if (line.Length == 0) { if (_acceptNothing) return GetResult.Nothing; continue; }
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var keys = words.Skip(1).Select(w => w.ToLowerInvariant()).ToList();
                bool shift = keys.Contains("shift"), ctrl = keys.Contains("ctrl");
                switch (words[0].ToLowerInvariant())
                {
                    case "move" when words.Length == 2 && CommandLine.TryPoint(words[1], out var to):
                        Mouse(MouseCallback.Kind.Move, to, false, false);
                        continue;
                    case "drag" when words.Length >= 3 && CommandLine.TryPoint(words[1], out var from) && CommandLine.TryPoint(words[2], out var to):
                        Mouse(MouseCallback.Kind.Down, from, shift, ctrl);
                        Mouse(MouseCallback.Kind.Move, to, shift, ctrl);
                        Mouse(MouseCallback.Kind.Up, to, shift, ctrl);
                        continue;
                    case "click" when words.Length >= 2 && CommandLine.TryPoint(words[1], out var at):
                        bool cancelled = Mouse(MouseCallback.Kind.Down, at, shift, ctrl);
                        cancelled |= Mouse(MouseCallback.Kind.Up, at, shift, ctrl);
                        if (cancelled) continue;
                        return GetResult.Point;
                }
                if (_acceptNumber && CommandLine.TryNumber(line, out _number)) return GetResult.Number;
                if (CommandLine.TryPoint(line, out _)) return GetResult.Point;
                if (_acceptString) { _string = line; return GetResult.String; }
                RhinoApp.WriteLine("Unknown input: " + line);
            }
        }

        /// <summary>One mouse event at a world point; a move also raises DynamicDraw. True when cancelled.</summary>
        private bool Mouse(MouseCallback.Kind kind, Point3d world, bool shift, bool ctrl)
        {
            var view = RhinoDoc.ActiveDoc.Views.ActiveView;
            var client = view.ActiveViewport.WorldToClient(world);
            var pixel = new System.Drawing.Point((int)Math.Round(client.X), (int)Math.Round(client.Y));
            bool cancelled = MouseCallback.Send(kind, new MouseCallbackEventArgs(view, pixel, shift, ctrl));
            if (kind == MouseCallback.Kind.Move)
                DynamicDraw?.Invoke(this, new GetPointDrawEventArgs(new Point3d(world.X, world.Y, 0)));
            return cancelled;
        }
    }

    public class GetNumber
    {
        private string _prompt = "Number";
        private double _default, _lowerLimit = double.MinValue, _number;
        private bool _strict;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;
        public void SetDefaultNumber(double defaultNumber) => _default = defaultNumber;
        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) { _lowerLimit = lowerLimit; _strict = strictlyGreaterThan; }
        public double Number() => _number;

        /// <summary>An empty line takes the default; a number under the lower limit, or other text, is refused.</summary>
        public GetResult Get()
        {
            while (true)
            {
                var line = CommandLine.Read(string.Format(CultureInfo.InvariantCulture, "{0} <{1}>", _prompt, _default));
                if (line == null) return GetResult.Cancel;
                if (line.Length == 0) { _number = _default; return GetResult.Number; }
                if (!CommandLine.TryNumber(line, out _number)) RhinoApp.WriteLine("Type a number.");
                else if (_number < _lowerLimit || (_strict && _number == _lowerLimit)) RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture, "The number must be at least {0}.", _lowerLimit));
                else return GetResult.Number;
            }
        }
    }
}
