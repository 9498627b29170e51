// The example host: does Rhino's part for the InsightDraw plug-in on top of the RhinoCommon stand-in.
// It makes a document, loads the plug-in and reads a Rhino-like command line from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace InsightDraw.Example
{
    public static class Program
    {
        public static int Main()
        {
            // The document is made active because Command.TryRun hands RhinoDoc.ActiveDoc to each
            // command, so commands act on this document and read its units.
            var doc = new RhinoDoc { ModelUnitSystem = UnitSystem.Millimeters };
            RhinoDoc.ActiveDoc = doc;
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InsightDraw.Commands.dll");
            // Commands are registered only when loading succeeds; on failure the host prints the
            // message and exits with code 1 before reading any input.
            if (PlugIn.LoadPlugIn(Assembly.LoadFrom(path), out var error) != LoadReturnCode.Success)
            {
                Console.WriteLine("Plug-in failed to load: " + error);
                return 1;
            }
            Console.WriteLine("Commands: " + string.Join(", ", Command.GetCommandNames()));

            string line;
            // Input is read until it ends; any exception from a line, such as a missing argument
            // or a bad number, is printed and the loop goes on with the next line.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                try { Execute(doc, line); }
                catch (Exception ex) { Console.WriteLine("Error: " + ex.Message); }
            }
            return 0;
        }

        private static void Execute(RhinoDoc doc, string line)
        {
            // Words are split on spaces only, so a point must be written without spaces, as in
            // "1,2" or "1,2,3"; words[0] always exists because empty lines were skipped.
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var args = words.Skip(1).ToArray();
            switch (words[0].ToLowerInvariant())
            {
                case "polyline":
                    Added(doc, doc.Objects.AddCurve(new PolylineCurve(args.Select(ParsePoint)), null));
                    break;
                case "arc":
                    // Only the first three arguments are read as points; any further ones are
                    // ignored.
                    Added(doc, doc.Objects.AddCurve(new ArcCurve(new Arc(ParsePoint(args[0]), ParsePoint(args[1]), ParsePoint(args[2]))), null));
                    break;
                case "circle":
                    Added(doc, doc.Objects.AddCurve(new ArcCurve(new Circle(ParsePoint(args[0]), ParseNumber(args[1]))), null));
                    break;
                case "extrude":
                    // The first argument is the height and the rest are profile points; the first
                    // point is appended again to close the profile, since Extrusion.Create needs a
                    // closed curve. For example, "extrude 5 0,0 10,0 10,10" extrudes the triangle
                    // 0,0 to 10,0 to 10,10 and back to 0,0 by 5, capped.
                    var profile = args.Skip(1).Select(ParsePoint).ToList();
                    profile.Add(profile[0]);
                    var extrusion = Extrusion.Create(new PolylineCurve(profile), ParseNumber(args[0]), true);
                    if (extrusion == null) Console.WriteLine("The profile must be planar.");
                    else Added(doc, doc.Objects.AddExtrusion(extrusion));
                    break;
                case "units":
                    // The name is matched ignoring case; an unknown name throws and is reported by
                    // Main.
                    doc.ModelUnitSystem = (UnitSystem)Enum.Parse(typeof(UnitSystem), args[0], true);
                    Console.WriteLine("Units: " + doc.ModelUnitSystem);
                    break;
                case "list":
                    // Numbers follow the enumeration order of doc.Objects, the same order Added
                    // counts in.
                    int number = 0;
                    foreach (var obj in doc.Objects) Console.WriteLine($"{number++}: {Describe(obj.Geometry)}{Dictionary(obj)}");
                    break;
                default:
                    // Any other first word is tried as the English name of a registered plug-in
                    // command, with case ignored.
                    if (Command.TryRun(words[0], out var result)) Console.WriteLine($"{words[0]}: {result}");
                    else Console.WriteLine("Unknown command: " + words[0]);
                    break;
            }
        }

        private static void Added(RhinoDoc doc, Guid id)
        {
            // The printed number is how many objects come before the one with this id, which
            // matches the numbering that "list" prints.
            Console.WriteLine("Added object " + doc.Objects.TakeWhile(o => o.Id != id).Count());
            doc.Views.Redraw();
        }

        private static string Describe(GeometryBase geometry)
        {
            // Extrusions report the face count of their brep: a capped square profile gives 4
            // sides plus 2 caps, so 6 faces.
            if (!(geometry is Curve curve)) return geometry is Extrusion ext ? $"Extrusion, {ext.ToBrep().Faces.Count} faces" : $"{geometry.GetType().Name}";
            string text = $"{curve.GetType().Name}, {(curve.IsClosed ? "closed" : "open")}, length {Number(curve.GetLength())}, "
                + $"from {curve.PointAtStart} to {curve.PointAtEnd}";
            // The PolyCurve test comes before TryGetPolyline, because a polycurve made only of
            // lines would otherwise be reported as a plain polyline and lose its segment list.
            if (curve is PolyCurve pc)
                return text + $", {pc.SegmentCount} segments: "
                    + string.Join("; ", Enumerable.Range(0, pc.SegmentCount).Select(i => Segment(pc.SegmentCurve(i))));
            if (curve.TryGetPolyline(out var pl)) return text + ", vertices " + string.Join(" ", pl);
            if (curve is ArcCurve arc) return text + $", centre {arc.Arc.Center}, radius {Number(arc.Arc.Radius)}";
            return text;
        }

        private static string Segment(Curve segment)
            => $"{segment.GetType().Name.Replace("Curve", "").ToLowerInvariant()} {segment.PointAtStart} to {segment.PointAtEnd}"
               + (segment is ArcCurve arc ? $" radius {Number(arc.Arc.Radius)}" : "");

        private static string Dictionary(Rhino.DocObjects.RhinoObject obj)
        {
            var entries = obj.Attributes.UserDictionary.Select(kv => kv.Key + "=" + (kv.Value is double d ? Number(d) : kv.Value)).ToList();
            // With no entries nothing is appended, so the object stays on one line.
            return entries.Count == 0 ? "" : "\n   user dictionary: " + string.Join(", ", entries);
        }

        /// <summary>
        /// For example, 1.23456 gives "1.235", 2.50 gives "2.5" and 3.0 gives "3", always with a
        /// dot as the decimal separator.
        /// </summary>
        private static string Number(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

        private static double ParseNumber(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        private static Point3d ParsePoint(string text)
        {
            var v = text.Split(',').Select(ParseNumber).ToArray();
            // A missing z is taken as 0, so "1,2" gives (1,2,0); a single number throws when v[1]
            // is read.
            return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
        }
    }
}
