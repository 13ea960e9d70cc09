// Example host standing in for Rhino, which cannot run here: it holds a small sample model, loads the AxisBridge
// plug-in as Rhino does, and runs the command typed at the "Command:" prompt. Its own two words stand in for
// Rhino's viewport and Properties panel: List (every object, its number, layer and user strings) and Exit.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AxisBridge;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace AxisBridgeHost
{
    /// <summary>
    /// Runs the plug-in's commands against one sample document read from standard input; the
    /// plug-in loads at start-up only if its LoadTime asks for it, otherwise just before the first
    /// known command runs.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            // The document is made first because its constructor sets RhinoDoc.ActiveDoc, which
            // object picking reads from.
            RhinoDoc doc = SampleModel();

            var plugIn = new AxisBridgePlugin();
            // A failed load leaves this false, so each later command tries Load again.
            bool loaded = false;
            if (plugIn.LoadTime == PlugInLoadTime.AtStartup) loaded = Load(plugIn);
            var commands = new List<Command>();
            // Every public, non-abstract Command subclass in the plug-in's assembly is created
            // once through its parameterless constructor; if two share an English name, Find below
            // takes whichever comes first in this list.
            foreach (Type t in typeof(AxisBridgePlugin).Assembly.GetExportedTypes())
                if (t.IsSubclassOf(typeof(Command)) && !t.IsAbstract) commands.Add((Command)Activator.CreateInstance(t));

            for (;;)
            {
                Console.Write("Command: ");
                string line = Console.ReadLine();
                // Echoes the answer when input comes from a file, so a transcript shows what was
                // typed; at end of input this only ends the prompt line.
                if (line == null || Console.IsInputRedirected) Console.WriteLine(line);
                line = line?.Trim();
                // End of input (null) stops the host as Exit does.
                if (line == null || line.Equals("Exit", StringComparison.OrdinalIgnoreCase)) return;
                if (line.Length == 0) continue;
                if (line.Equals("List", StringComparison.OrdinalIgnoreCase)) { List(doc); continue; }
                if (line.Equals("Esc", StringComparison.OrdinalIgnoreCase)) { doc.Objects.UnselectAll(); continue; }   // as in Rhino: clears the selection
                Command command = commands.Find(c => c.EnglishName.Equals(line, StringComparison.OrdinalIgnoreCase));
                if (command == null) { Console.WriteLine("Unknown command: " + line); continue; }
                if (!loaded) loaded = Load(plugIn);
                // Prints the command's English name, then whatever Run returns.
                Console.WriteLine(command.EnglishName + ": " + command.Run(doc));
            }
        }

        /// <summary>
        /// Returns true only for LoadReturnCode.Success; any other code is printed together with
        /// the message the plug-in set in error.
        /// </summary>
        static bool Load(PlugIn plugIn)
        {
            string error = "";
            LoadReturnCode code = plugIn.Load(ref error);
            if (code != LoadReturnCode.Success) Console.WriteLine("The plug-in did not load: " + code + " " + error);
            return code == LoadReturnCode.Success;
        }

        /// <summary>Points, curves, planar surfaces and a mesh, in millimetres, each named.</summary>
        public static RhinoDoc SampleModel()
        {
            var doc = new RhinoDoc { ModelUnitSystem = UnitSystem.Millimeters, ModelAbsoluteTolerance = 0.001 };
            Guid first = doc.Objects.AddPoint(new Point3d(0, 0, 0), Named("Point A"));
            doc.Objects.AddPoint(new Point3d(6000, 0, 0), Named("Point B"));
            // Point C gets an Ax_Guid equal to Point A's id, so the model holds an object whose
            // stored Guid names another object; AddPoint stores a duplicate of these attributes,
            // so later edits to copied would not reach it.
            ObjectAttributes copied = Named("Point C (copy)");
            copied.SetUserString("Ax_Support", "fixed");
            copied.SetUserString("Ax_Guid", first.ToString());
            doc.Objects.AddPoint(new Point3d(6000, 4000, 0), copied);

            doc.Objects.AddCurve(new LineCurve(P(0, 0, 3000), P(6000, 0, 3000)), Named("Line"));
            doc.Objects.AddCurve(new PolylineCurve(new[] { P(0, 8000, 0), P(2000, 8000, 0), P(2000, 10000, 0), P(4000, 10000, 0) }), Named("Polyline"));
            doc.Objects.AddCurve(new ArcCurve(new Arc(P(0, 12000, 0), P(3000, 13500, 0), P(6000, 12000, 0))), Named("Arc"));
            doc.Objects.AddCurve(new PolylineCurve(new[] { P(8000, 0, 0), P(9000, 1000, 0), P(10000, 0, 0) }), Named("Open curve"));
            // With closed set, Rectangle gives five points, the first repeated, so this is a
            // closed 6000 by 4000 outline at height 3000.
            doc.Objects.AddCurve(new PolylineCurve(Rectangle(0, 0, 6000, 4000, 3000, true)), Named("Panel outline"));

            doc.Objects.AddSurface(new Surface(Rectangle(8000, 4000, 14000, 8000, 0, false)), Named("Slab"));
            var split = new Brep();
            // Two 4000 by 4000 faces that meet along x = 4000.
            split.AddFace(Rectangle(0, 20000, 4000, 24000, 0, false));
            split.AddFace(Rectangle(4000, 20000, 8000, 24000, 0, false));
            doc.Objects.AddBrep(split, Named("Split slab"));
            var holed = new Brep();
            // The second rectangle, 2000 by 2000, lies wholly inside the first, which is 6000 by
            // 4000.
            holed.AddFace(Rectangle(10000, 20000, 16000, 24000, 0, false), Rectangle(12000, 21000, 14000, 23000, 0, false));
            doc.Objects.AddBrep(holed, Named("Slab with hole"));
            doc.Objects.AddMesh(new Mesh(Rectangle(20000, 0, 21000, 1000, 0, false)), Named("Mesh"));
            return doc;
        }

        static Point3d P(double x, double y, double z) => new Point3d(x, y, z);

        /// <summary>
        /// Corners run (x0,y0), (x1,y0), (x1,y1), (x0,y1); closed repeats the first, giving five
        /// points instead of four.
        /// </summary>
        static List<Point3d> Rectangle(double x0, double y0, double x1, double y1, double z, bool closed)
        {
            var pts = new List<Point3d> { P(x0, y0, z), P(x1, y0, z), P(x1, y1, z), P(x0, y1, z) };
            if (closed) pts.Add(pts[0]);
            return pts;
        }

        static ObjectAttributes Named(string name) => new ObjectAttributes { Name = name };

        static void List(RhinoDoc doc)
        {
            // Deleted objects are skipped, because the ObjectTable enumerator leaves them out.
            foreach (RhinoObject o in doc.Objects)
            {
                // FindIndex gives null for an index outside the table, and layer?.FullPath then
                // prints nothing.
                Layer layer = doc.Layers.FindIndex(o.Attributes.LayerIndex);
                string text = o.Geometry is TextDot dot ? " \"" + dot.Text + "\" at " + dot.Point : "";
                Console.WriteLine("  {0,-4} {1,-14} '{2}'{3}  layer {4}{5}", o.RuntimeSerialNumber, o.Geometry.GetType().Name,
                    o.Attributes.Name, o.IsSelected ? " (selected)" : "", layer?.FullPath, text);
                var strings = o.Attributes.GetUserStrings();
                foreach (string key in strings.AllKeys) Console.WriteLine("         {0} = {1}", key, strings[key]);
            }
        }
    }
}
