/*
 * Draws model-space annotations for objects that carry Ax attributes, and removes them again.
 * Build clears the AxTag layer tree, sizes glyphs from the model's bounding box and walks normal
 * and locked objects. For each object it writes TextDots per category into AxTag::<category>
 * sublayers, release dots at both ends of curves, and span-direction arrow lines for one-way load
 * panels. Every tag stores its owner's id in the Ax_TagOf user string, and one stack map shared by
 * all objects keeps dots on the same rounded spot apart. IsOn tests for the AxTag root layer, and
 * Clear deletes the tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using AxisBridge.Attributes;
using AxisBridge.Layers;
using AxisBridge.Loads;

namespace AxisBridge.Visualize
{
    /// <summary>
    /// Optional model-space tag layer. Building it writes a TextDot for each attribute value
    /// of every tagged object into the AxTag layer tree; clearing deletes that layer tree.
    /// </summary>
    public static class TagBuilder
    {
        /// <summary>
        /// FindByFullPath returns the passed not-found value, UnsetIntIndex, when no layer matches,
        /// so an index of zero or more means the tag layer exists.
        /// </summary>
        public static bool IsOn(RhinoDoc doc) =>
            doc != null && doc.Layers.FindByFullPath("AxTag", RhinoMath.UnsetIntIndex) >= 0;

        public static int Clear(RhinoDoc doc)
        {
            int n = AxLayers.DeleteTree(doc, "AxTag");
            doc?.Views.Redraw();
            return n;
        }

        public static int Build(RhinoDoc doc, out int categoryCount)
        {
            categoryCount = 0;
            if (doc == null) return 0;
            // Clearing first makes Build a full rebuild, so repeated calls do not duplicate tags.
            Clear(doc);
            AxLayers.EnsureLayer(doc, "AxTag", Color.MediumPurple);

            double spacing = SceneSpacing(doc);
            // stackAt is shared across objects, so tags of different objects whose anchors round
            // to the same spot also stack.
            var stackAt = new Dictionary<string, int>();
            var usedCategories = new HashSet<string>();
            var made = 0;

            var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true };
            foreach (var obj in doc.Objects.FindByFilter(settings))
            {
                // TextDots and objects on the tag tree are skipped so that tags never receive tags
                // of their own.
                if (obj?.Geometry == null || obj.Geometry is TextDot) continue;
                if (AxLayers.IsOnTagTree(doc, obj)) continue;
                if (AttrReader.GetAxAttributes(obj).Count == 0) continue;
                var anchor = AxClassify.AnchorOf(obj);
                var curve = obj.Geometry as Curve;
                // One-way load panels get span arrows in addition to the text dots below, which
                // include a SpanDirection dot.
                if (AxSchema.NormalizeSurfaceType(AttrReader.GetAttribute(obj, "Ax_FEType")) == "OneWayLoadPanel")
                    made += SpanArrows(doc, obj, usedCategories, ref categoryCount);

                for (int ci = 0; ci < Categories.Length; ci++)
                {
                    var (category, key, isLoadList) = Categories[ci];
                    // Release on a curve gives two dots, one at each end, instead of one at the
                    // anchor; on other geometry it takes the generic single-value path.
                    if (key == "Ax_Release" && curve != null)
                    {
                        var raw = AttrReader.GetAttribute(obj, "Ax_Release");
                        if (string.IsNullOrEmpty(raw)) continue;
                        int li = EnsureCat(doc, category, usedCategories, ref categoryCount);
                        AddDot(doc, li, "S " + ReleaseText(raw, true), curve.PointAtStart, ci, spacing, stackAt, obj.Id);
                        AddDot(doc, li, "E " + ReleaseText(raw, false), curve.PointAtEnd, ci, spacing, stackAt, obj.Id);
                        made += 2;
                        continue;
                    }
                    // Load keys yield a list of whole loads, each drawn as its own dot; other keys
                    // yield zero or one value through Single.
                    List<string> values = isLoadList
                        ? AttrReader.GetAttributeList(obj, key)
                        : Single(AttrReader.GetAttribute(obj, key));
                    if (values.Count == 0) continue;
                    // A category layer is created only once a value is found, so empty categories
                    // leave no layer.
                    int idx = EnsureCat(doc, category, usedCategories, ref categoryCount);
                    foreach (var raw in values)
                    {
                        string text = isLoadList ? LoadLabel(key, raw, obj) : Label(category, raw);
                        AddDot(doc, idx, text, anchor, ci, spacing, stackAt, obj.Id);
                        made++;
                    }
                }
            }

            doc.Views.Redraw();
            return made;
        }

        /// <summary>Lazily creates "AxTag::&lt;category&gt;" once, counting categories that ended up used.</summary>
        private static int EnsureCat(RhinoDoc doc, string name, HashSet<string> used, ref int count)
        {
            string path = "AxTag::" + name;
            int idx = AxLayers.EnsureLayer(doc, path);
            // count rises only the first time a name is added to used during one Build, even
            // though EnsureLayer runs on every call.
            if (used.Add(name)) count++;
            return idx;
        }

        private static void AddDot(RhinoDoc doc, int layerIndex, string text, Point3d anchor, int categoryIndex, double spacing, Dictionary<string, int> stack, Guid owner)
        {
            // Successive categories fan out around the anchor; repeats of the same spot stack
            // upward so nothing draws on top of itself.
            string key = SpotKey(anchor);
            stack.TryGetValue(key, out int seen);
            stack[key] = seen + 1;
            // Each category index turns the direction by 30 degrees, and earlier dots at the spot
            // push a dot further out and upward; with spacing 0.5, Release (index 3) at a fresh
            // spot lands 0.5 along +Y, and a following Support dot (index 4) there uses seen = 1,
            // giving radius 1.0 at 120 degrees and a lift of 0.175.
            double angle = categoryIndex * (Math.PI / 6.0);
            double radius = spacing * (1 + seen);
            var p = anchor + new Vector3d(radius * Math.Cos(angle), radius * Math.Sin(angle), seen * spacing * 0.35);
            var dot = new TextDot(text ?? "", p);
            var attrs = new ObjectAttributes { LayerIndex = layerIndex };
            attrs.SetUserString("Ax_TagOf", owner.ToString());
            doc.Objects.AddTextDot(dot, attrs);
        }

        private static string LoadLabel(string key, string value, RhinoObject obj)
        {
            // area holds for any non-curve geometry, or for a curve whose own attributes carry an
            // Ax_FEType user string.
            bool area = obj.Geometry is Curve == false || obj.Attributes.GetUserString("Ax_FEType") != null;
            // Ax_NodalLoad is always nodal; Ax_PointLoad splits into surface or member point
            // loads, and any other key, such as Ax_DistLoad, into surface area or member
            // distributed loads.
            LoadKind kind = key == "Ax_NodalLoad" ? LoadKind.Nodal
                : key == "Ax_PointLoad" ? (area ? LoadKind.SurfacePoint : LoadKind.MemberPoint)
                : (area ? LoadKind.SurfaceArea : LoadKind.MemberDist);
            // Values that do not parse as the chosen kind fall back to a generic label under the
            // Load category.
            if (!LoadRow.TryParse(kind, value, out var row)) return Label("Load", value);
            string text = row.Summary(kind);
            // Longer summaries keep their first 39 characters plus an ellipsis, so the label never
            // exceeds 40 characters.
            return text.Length <= 40 ? text : text.Substring(0, 39) + "…";
        }

        private static int SpanArrows(RhinoDoc doc, RhinoObject obj, HashSet<string> used, ref int count)
        {
            // The SpanDirection layer is created and counted before any outline is checked, even
            // if no arrow is drawn.
            int idx = EnsureCat(doc, "SpanDirection", used, ref count);
            int n = 0;
            string raw = AttrReader.GetAttribute(obj, "Ax_SpanDirection");
            foreach (var outline in SpanTools.Outlines(obj, doc.ModelAbsoluteTolerance))
            {
                if (!SpanTools.Resolve(raw, outline, out var axis)) continue;
                var box = new BoundingBox(outline);
                // half is 0.3 times the larger of the box's X and Y extents, 3 for a 10 by 4
                // outline, and the line reaches axis times half to each side of the centre.
                double half = 0.3 * Math.Max(box.Diagonal.X, box.Diagonal.Y);
                var c = box.Center;
                var attrs = new ObjectAttributes
                {
                    LayerIndex = idx,
                    ObjectDecoration = ObjectDecoration.BothArrowhead,
                    ColorSource = ObjectColorSource.ColorFromObject,
                    ObjectColor = Color.FromArgb(0, 110, 220)
                };
                attrs.SetUserString("Ax_TagOf", obj.Id.ToString());
                doc.Objects.AddLine(new Line(c - axis * half, c + axis * half), attrs);
                n++;
            }
            return n;
        }

        /// <summary>Short, stable text per category so a dense model stays legible.</summary>
        private static string Label(string category, string value)
        {
            // A missing value falls back to the category name itself.
            if (string.IsNullOrEmpty(value)) return category;
            switch (category)
            {
                case "Thickness": return "t=" + value;
                case "Material":
                case "Section":
                    return value;
                default:
                    // Other categories keep up to 24 characters; longer text is cut to 23 plus an
                    // ellipsis.
                    return value.Length <= 24 ? value : value.Substring(0, 23) + "…";
            }
        }

        /// <summary>One character per DOF, at most six, with '|' after the third:
        /// 's' spring, 'x' rigid, 'o' free. The keywords fix, pin and semi-pin are shown as such.</summary>
        private static string ReleaseText(string raw, bool wantStart)
        {
            // Keywords count only when the whole trimmed text matches, in any letter case.
            string token = raw.Trim().ToLowerInvariant();
            if (token == "fix" || token == "fixed") return "fix";
            if (token == "pin" || token == "pinned") return "pin";
            if (token == "semi-pin" || token == "semipin") return "semi-pin";
            // Otherwise the start or end field supplies the list; with no fields at all the whole
            // text is the list, and with fields but no matching entry that end shows as rigid.
            var fields = AttrReader.ParseFields(raw);
            string list = null;
            if (fields.TryGetValue(wantStart ? "start" : "end", out var part)) list = part;
            else if (fields.Count == 0) list = raw;
            if (string.IsNullOrEmpty(list)) return "rigid";
            var values = list.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < values.Length && i < 6; i++)
            {
                if (i == 3) sb.Append('|');
                // Unparsable entries leave v at 0 and show as free; 0,0,0,1e10,1e10,500 gives
                // ooo|xxs, and entries past the sixth are ignored.
                double.TryParse(values[i], NumberStyles.Any, CultureInfo.InvariantCulture, out double v);
                sb.Append(v <= 0 ? 'o' : (v >= 1e9 ? 'x' : 's'));
            }
            return sb.Length > 0 ? sb.ToString() : "rigid";
        }

        /// <summary>A glyph size scaled to the model, so small and large models read alike.</summary>
        private static double SceneSpacing(RhinoDoc doc)
        {
            // Spacing is 1% of the diagonal of the box around all non-TextDot objects, 0.5 for a
            // 50-unit diagonal; an empty or degenerate model falls back to 100 times the absolute
            // tolerance, but at least 0.1.
            var box = BoundingBox.Empty;
            foreach (var o in doc.Objects)
                if (o?.Geometry != null && !(o.Geometry is TextDot)) box.Union(o.Geometry.GetBoundingBox(false));
            double diag = box.IsValid ? box.Diagonal.Length : 0;
            double s = diag * 0.01;
            if (s <= RhinoMath.ZeroTolerance) s = Math.Max(doc.ModelAbsoluteTolerance * 100, 0.1);
            return s;
        }

        /// <summary>
        /// Rounding to two decimals makes (1.001, 2, 0) and (1.004, 2, 0) share the key
        /// 1.00_2.00_0.00, so their dots stack.
        /// </summary>
        private static string SpotKey(Point3d p) =>
            string.Format(CultureInfo.InvariantCulture, "{0:F2}_{1:F2}_{2:F2}", p.X, p.Y, p.Z);

        /// <summary>
        /// Empty or null text gives an empty list, so single values and load lists share one loop.
        /// </summary>
        private static List<string> Single(string v)
        {
            var l = new List<string>();
            if (!string.IsNullOrEmpty(v)) l.Add(v);
            return l;
        }

        // Categories in display order; the index sets the fan-out angle of each tag.
        // The trailing bool marks properties that hold a list of whole loads rather than
        // a single value.
        private static readonly (string category, string key, bool isLoadList)[] Categories =
        {
            ("Section",       "Ax_Section",       false),
            ("Material",      "Ax_Material",      false),
            ("Type",          "Ax_Type",          false),
            ("Release",       "Ax_Release",       false),
            ("Support",       "Ax_Support",       false),
            ("NodalLoad",     "Ax_NodalLoad",     true),
            ("PointLoad",     "Ax_PointLoad",     true),
            ("DistLoad",      "Ax_DistLoad",      true),
            ("Stiffness",     "Ax_Stiffness",     false),
            ("LocalAxis",     "Ax_LocalAxis",     false),
            ("Eccentricity",  "Ax_Eccentricity",  false),
            ("FEType",        "Ax_FEType",        false),
            ("Thickness",     "Ax_Thickness",     false),
            ("SpanDirection", "Ax_SpanDirection", false),
            ("EdgeSpacing",   "Ax_EdgeSpacing",   false),
            ("SpanTolerance", "Ax_SpanTolerance", false),
            ("Parts",         "Ax_Parts",         false),
            ("HingeDomains",  "Ax_HingeDomains",  false),
            ("CoupledDOF",    "Ax_CoupledDOF",    false),
        };
    }
}
