// Stand-in for Rhino (RhinoCommon), which cannot run here: the command line. Each prompt is printed and its
// answer read as one line of standard input. Written from how AxisBridge calls it. Not McNeel's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult { NoResult, Cancel, Nothing, Option, Point, Object }

    internal static class CommandLine
    {
        /// <summary>Prints the prompt and reads the answer; null at the end of the input.</summary>
        internal static string Ask(string prompt)
        {
            Console.Write(prompt + ": ");
            string line = Console.In.ReadLine();
            if (line == null || Console.IsInputRedirected) Console.WriteLine(line);
            return line?.Trim();
        }

        internal static bool IsEsc(string answer) => answer == null || answer.Equals("Esc", StringComparison.OrdinalIgnoreCase);
    }
}

namespace Rhino.Input.Custom
{
    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    /// <summary>Lists the objects that may be picked, numbered, with edges as N:eK and faces as N:fK; the answer
    /// is the numbers picked, separated by spaces. Enter ends with nothing picked, Esc cancels.</summary>
    public class GetObject
    {
        readonly List<ObjRef> picked = new List<ObjRef>();
        string prompt = "Select objects";
        GetObjectGeometryFilter custom;
        bool preSelect = true, acceptNothing;
        GetResult result = GetResult.Cancel;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public bool SubObjectSelect { get; set; } = true;
        /// <summary>
        /// Nothing reads this here; in Rhino it makes picking one member of a group select the
        /// whole group.
        /// </summary>
        public bool GroupSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        public int ObjectCount => picked.Count;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => custom = filter;
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => preSelect = enable;
        public void AcceptNothing(bool enable) => acceptNothing = enable;
        public ObjRef Object(int index) => picked[index];

        public Result CommandResult() =>
            result == GetResult.Object ? Result.Success : result == GetResult.Nothing ? Result.Nothing : Result.Cancel;

        /// <summary>
        /// The custom filter is called once per object with a default component index and never for
        /// edges or faces, while Rhino calls it for each candidate, giving sub-objects their own
        /// component index.
        /// </summary>
        bool Accepts(RhinoObject o) =>
            (o.Geometry.ObjectType & GeometryFilter) != 0 && (custom == null || custom(o, o.Geometry, new ComponentIndex()));

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            picked.Clear();
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            var choices = new Dictionary<string, ObjRef>(StringComparer.OrdinalIgnoreCase);
            foreach (RhinoObject o in doc.Objects)
            {
                string n = o.RuntimeSerialNumber.ToString(CultureInfo.InvariantCulture);
                if (Accepts(o)) choices[n] = new ObjRef(o);
                Brep brep = o.Geometry as Brep ?? (o.Geometry as Surface)?.ToBrep();
                if (!SubObjectSelect || brep == null) continue;
                if ((GeometryFilter & ObjectType.EdgeFilter) != 0)
                    for (int k = 0; k < brep.Edges.Count; k++) choices[n + ":e" + k] = new ObjRef(o, brep.Edges[k]);
                if ((GeometryFilter & ObjectType.Surface) != 0 && brep.Faces.Count > 1)
                    for (int k = 0; k < brep.Faces.Count; k++) choices[n + ":f" + k] = new ObjRef(o, null, brep.Faces[k]);
            }

            if (preSelect)
            {
                foreach (RhinoObject o in doc.Objects.GetSelectedObjects(false, false))
                    if (choices.TryGetValue(o.RuntimeSerialNumber.ToString(CultureInfo.InvariantCulture), out ObjRef r)) picked.Add(r);
                if (picked.Count > 0 && picked.Count >= minimumNumber)
                {
                    Console.WriteLine("{0}: {1} pre-selected object(s) taken.", prompt, picked.Count);
                    return result = GetResult.Object;
                }
            }
            if (DeselectAllBeforePostSelect) doc.Objects.UnselectAll();

            foreach (var kv in choices) Console.WriteLine("  {0,-7} {1}", kv.Key, Describe(kv.Value));
            for (;;)
            {
                string answer = CommandLine.Ask(prompt);
                if (CommandLine.IsEsc(answer)) return result = GetResult.Cancel;
                if (answer.Length == 0) return result = acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                picked.Clear();
                string unknown = null;
                foreach (string token in answer.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (!choices.TryGetValue(token, out ObjRef r)) unknown = token;
                    else if (!picked.Contains(r)) picked.Add(r);
                if (unknown == null && picked.Count >= minimumNumber && (maximumNumber <= 0 || picked.Count <= maximumNumber))
                    return result = GetResult.Object;
                Console.WriteLine(unknown != null ? "'" + unknown + "' is not in the list." : "Pick at least " + minimumNumber + ".");
            }
        }

        static string Describe(ObjRef r)
        {
            RhinoObject o = r.Object();
            string what = r.Edge() != null ? "edge " + r.Edge().PointAtStart + " -> " + r.Edge().PointAtEnd + " of"
                : r.Face() != null ? "face " + r.Face().FaceIndex + " of" : o.Geometry.GetType().Name;
            return what + " '" + o.Attributes.Name + "'";
        }
    }

    /// <summary>Reads a point as x,y,z.</summary>
    public class GetPoint
    {
        string prompt = "Point";
        Point3d point;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        /// <summary>
        /// Both are empty here; in Rhino they set the point that distances are measured from and
        /// draw a rubber-band line from the start point while picking.
        /// </summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }
        public Point3d Point() => point;

        public GetResult Get()
        {
            for (;;)
            {
                string answer = CommandLine.Ask(prompt + " (x,y,z)");
                if (CommandLine.IsEsc(answer) || answer.Length == 0) return GetResult.Cancel;
                string[] p = answer.Split(',');
                var v = new double[3];
                if (p.Length == 3 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v[0])
                    && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v[1])
                    && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v[2]))
                {
                    point = new Point3d(v[0], v[1], v[2]);
                    return GetResult.Point;
                }
                Console.WriteLine("Type the point as x,y,z.");
            }
        }
    }

    public class OptionToggle
    {
        readonly string offValue, onValue;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            this.offValue = offValue;
            this.onValue = onValue;
        }

        public bool CurrentValue { get; set; }
        internal string Text => CurrentValue ? onValue : offValue;
    }

    /// <summary>Shows each option with its value; typing an option's name toggles it, Enter accepts.</summary>
    public class GetOption : IDisposable
    {
        readonly List<KeyValuePair<string, OptionToggle>> options = new List<KeyValuePair<string, OptionToggle>>();
        string prompt = "Choose an option";
        bool acceptNothing;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;
        public void AcceptNothing(bool enable) => acceptNothing = enable;

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            options.Add(new KeyValuePair<string, OptionToggle>(englishName, toggleValue));
            return options.Count;
        }

        public GetResult Get()
        {
            for (;;)
            {
                var shown = options.ConvertAll(o => o.Key + "=" + o.Value.Text);
                string answer = CommandLine.Ask(prompt + " ( " + string.Join("  ", shown.ToArray()) + " )");
                if (CommandLine.IsEsc(answer)) return GetResult.Cancel;
                if (answer.Length == 0) return acceptNothing ? GetResult.Nothing : GetResult.Cancel;
                int i = options.FindIndex(o => o.Key.Equals(answer, StringComparison.OrdinalIgnoreCase));
                if (i >= 0)
                {
                    options[i].Value.CurrentValue = !options[i].Value.CurrentValue;
                    return GetResult.Option;
                }
                Console.WriteLine("'" + answer + "' is not an option.");
            }
        }

        public void Dispose() { }
    }
}
