// Stand-in for Rhino's RhinoCommon SDK, written for this project: the document, its objects and their
// attributes, the view table and the command-line output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None, Millimeters, Centimeters, Meters, Kilometers, Inches, Feet, Yards, Miles }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }

        public ViewTable Views { get; } = new ViewTable();
        public ObjectTable Objects { get; } = new ObjectTable();
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
    }

    public static class RhinoApp
    {
        /// <summary>
        /// Writes to standard output, where Rhino's RhinoApp.WriteLine writes to Rhino's
        /// command-line history.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
    }

    /// <summary>The one plan view, and what its last redraw drew.</summary>
    public class ViewTable
    {
        public RhinoView ActiveView { get; } = new RhinoView();

        /// <summary>
        /// Draws every enabled conduit into the view and prints the view's texts whenever they change.
        /// </summary>
        public void Redraw()
        {
            var pipeline = new DisplayPipeline();
            var args = new DrawEventArgs(pipeline, ActiveView.ActiveViewport);
            foreach (var conduit in DisplayConduit.EnabledConduits.ToList()) conduit.Draw(args);
            bool changed = !pipeline.Texts.SequenceEqual(ActiveView.Texts);
            ActiveView.Texts = pipeline.Texts;
            // Rhino's Redraw prints nothing; printing the drawn texts to the console is this
            // stub's own behaviour.
            if (changed && pipeline.Texts.Count > 0) RhinoApp.WriteLine("view: " + string.Join(" | ", pipeline.Texts));
        }
    }

    /// <summary>The document's objects, in the order added; an object's number is its place here.</summary>
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        public int Count => _objects.Count;
        public RhinoObject this[int index] => _objects[index];

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve.DuplicateCurve(), attributes);
        public Guid AddExtrusion(Extrusion extrusion) => Add(extrusion, null);
        public Guid AddBrep(Brep brep) => Add(brep, null);

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var obj = new RhinoObject(geometry, attributes ?? new ObjectAttributes());
            _objects.Add(obj);
            return obj.Id;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType { None = 0, Curve = 4, Brep = 16, Extrusion = 1073741824 }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
        /// <summary>The object's own attributes: changes to them stay with the object.</summary>
        public ObjectAttributes Attributes { get; }

        /// <summary>
        /// Does nothing and always returns true, where Rhino's CommitChanges moves the object's
        /// changes into the document and reports whether that worked.
        /// </summary>
        public bool CommitChanges() => true;
    }

    public class ObjRef
    {
        private readonly RhinoObject _object;

        internal ObjRef(RhinoObject obj) { _object = obj; }

        public Curve Curve() => _object.Geometry as Curve;
        public RhinoObject Object() => _object;
    }

    public class ObjectAttributes
    {
        public ArchivableDictionary UserDictionary { get; private set; } = new ArchivableDictionary();

        public ObjectAttributes Duplicate() => new ObjectAttributes { UserDictionary = UserDictionary.Clone() };
    }
}

namespace Rhino.Collections
{
    public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Set(string key, double value) => _values[key] = value;
        public void Set(string key, Point3d value) => _values[key] = value;
        public bool ContainsKey(string key) => _values.ContainsKey(key);

        public double GetDouble(string key, double defaultValue)
            => _values.TryGetValue(key, out var v) && v is double d ? d : defaultValue;

        public bool TryGetPoint3d(string key, out Point3d value)
        {
            bool found = _values.TryGetValue(key, out var v) && v is Point3d;
            value = found ? (Point3d)v : Point3d.Unset;
            return found;
        }

        internal ArchivableDictionary Clone()
        {
            var copy = new ArchivableDictionary();
            foreach (var kv in _values) copy._values[kv.Key] = kv.Value;
            return copy;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
