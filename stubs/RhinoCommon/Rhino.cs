// Stand-in for Rhino (RhinoCommon), which cannot run here: the application, the document and its tables,
// written from how AxisBridge calls them. Not McNeel's code.
using System;
using System.Collections;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None, Millimeters, Centimeters, Meters, Inches, Feet }

    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);

        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);

        /// <summary>No Rhino main window here: the dialogs open without an owner.</summary>
        public static IntPtr MainWindowHandle() => IntPtr.Zero;
    }

    public static class RhinoMath
    {
        public const int UnsetIntIndex = -2147483647;
        public const double ZeroTolerance = 2.3283064365386963e-10;

        static double Metres(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Millimeters: return 0.001;
                case UnitSystem.Centimeters: return 0.01;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                default: return 1.0;
            }
        }

        /// <summary>Factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Metres(from) / Metres(to);
    }

    public class RhinoDoc
    {
        public RhinoDoc()
        {
            Objects = new ObjectTable();
            Layers = new LayerTable();
            Layers.Add(new Layer { Name = "Default" });
            ActiveDoc = this;
        }

        /// <summary>The document the command line picks from: the one created last.</summary>
        public static RhinoDoc ActiveDoc { get; private set; }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public StringTable Strings { get; } = new StringTable();
        public ViewTable Views { get; } = new ViewTable();
        public string Path { get; set; }
        public string Name { get; set; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public string GetUnitSystemName(bool modelUnits, bool capitalize, bool singular, bool abbreviate)
        {
            string[] shortNames = { "", "mm", "cm", "m", "in", "ft" };
            string name = abbreviate ? shortNames[(int)ModelUnitSystem] : ModelUnitSystem.ToString().ToLowerInvariant();
            if (singular && !abbreviate) name = name.TrimEnd('s');
            return capitalize && name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly List<RhinoObject> all = new List<RhinoObject>();

        Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var obj = new RhinoObject(geometry, attributes == null ? new ObjectAttributes() : attributes.Duplicate(), (uint)all.Count + 1);
            all.Add(obj);
            return obj.Id;
        }

        public Guid AddPoint(Point3d point, ObjectAttributes attributes = null) => Add(new Point(point), attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes = null) => Add(curve.DuplicateCurve(), attributes);
        public Guid AddLine(Line line, ObjectAttributes attributes = null) => Add(new LineCurve(line.From, line.To), attributes);
        /// <summary>
        /// Text dots, surfaces, breps and meshes are stored as the caller's own instance, so later
        /// changes to it show in the document; RhinoCommon adds a copy, as AddCurve does here.
        /// </summary>
        public Guid AddTextDot(TextDot dot, ObjectAttributes attributes = null) => Add(dot, attributes);
        public Guid AddSurface(Surface surface, ObjectAttributes attributes = null) => Add(surface, attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes = null) => Add(brep, attributes);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes = null) => Add(mesh, attributes);

        public RhinoObject FindId(Guid id) => all.Find(o => o.Id == id && !o.IsDeleted);

        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || obj.IsDeleted) return false;
            obj.IsDeleted = true;
            obj.Select(false);
            return true;
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            if (obj == null || obj.IsDeleted || newAttributes == null) return false;
            obj.Attributes = newAttributes.Duplicate();
            return true;
        }

        /// <summary>Every object that is not deleted (hidden and locked states are not modelled).</summary>
        public RhinoObject[] FindByFilter(ObjectEnumeratorSettings settings) => all.FindAll(o => !o.IsDeleted).ToArray();

        public RhinoObject[] FindByLayer(Layer layer) =>
            all.FindAll(o => !o.IsDeleted && layer != null && o.Attributes.LayerIndex == layer.Index).ToArray();

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            all.FindAll(o => !o.IsDeleted && o.IsSelected);

        public void UnselectAll()
        {
            foreach (RhinoObject o in all) o.Select(false);
        }

        public IEnumerator<RhinoObject> GetEnumerator() => all.FindAll(o => !o.IsDeleted).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable
    {
        readonly List<Layer> layers = new List<Layer>();

        public Layer this[int index] => layers[index];

        public int Count => layers.Count;

        public int Add(Layer layer)
        {
            // The name is not checked, so any layer is added; RhinoCommon returns -1 when the name
            // is invalid or already in use.
            layer.Index = layers.Count;
            layer.Table = this;
            layers.Add(layer);
            return layer.Index;
        }

        public Layer FindIndex(int index) => index >= 0 && index < layers.Count ? layers[index] : null;

        internal Layer FindId(Guid id) => layers.Find(l => l.Id == id);

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            Layer found = layers.Find(l => !l.IsDeleted && string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
            return found == null ? notFoundReturnValue : found.Index;
        }

        /// <summary>Marks the layer deleted; the indices of the other layers stay.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            Layer layer = FindIndex(layerIndex);
            // Index 0 is refused here in place of Rhino's rule that the current layer cannot be
            // deleted, since no current layer is modelled.
            if (layer == null || layer.IsDeleted || layerIndex == 0) return false;
            layer.IsDeleted = true;
            return true;
        }
    }

    /// <summary>The document strings: text values by section and entry.</summary>
    public class StringTable
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public string GetValue(string section, string entry) =>
            values.TryGetValue(section + "\\" + entry, out string v) ? v : null;

        public string SetString(string section, string entry, string value)
        {
            string old = GetValue(section, entry);
            values[section + "\\" + entry] = value;
            return old;
        }
    }

    /// <summary>The viewports: a redraw runs every enabled display conduit, which prints what it draws.</summary>
    public class ViewTable
    {
        public void Redraw() => DisplayConduit.DrawAll();
    }
}
