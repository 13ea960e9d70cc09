using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using AxisBridge.Attributes;
using AxisBridge.Layers;
using AxisBridge.Library;
using AxisBridge.Loads;
using Point = Rhino.Geometry.Point;

namespace AxisBridge.Export
{
    /// <summary>
    /// Writes the tagged objects of the Rhino model to a JSON exchange file. Untagged geometry is
    /// passed over unless it is explicitly requested.
    /// </summary>
    public static class ModelExporter
    {
        /// <param name="selectedOnly">export only the selection instead of the whole document</param>
        /// <param name="includeUntagged">export geometry that carries no Ax attributes at all</param>
        public static ExportResult Export(RhinoDoc doc, string filePath, bool selectedOnly, bool includeUntagged)
        {
            var res = new ExportResult { FilePath = filePath };
            var model = new ExportModelDto
            {
                Source = new SourceDto
                {
                    File = doc.Path ?? "",
                    UnitSystem = doc.ModelUnitSystem.ToString(),
                    Tolerance = doc.ModelAbsoluteTolerance,
                },
                Library = AxLibrary.Load(doc),
            };

            // The whole-document pass takes locked objects as well as normal ones.
            IEnumerable<RhinoObject> objects = selectedOnly
                ? doc.Objects.GetSelectedObjects(false, false)
                : doc.Objects.FindByFilter(new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true });

            double tol = doc.ModelAbsoluteTolerance;

            // A load panel names its load targets - members that may carry no load tags of their own. Export those
            // members too, and keep them from reaching the output twice if they were exported already.
            var exportedIds = new HashSet<Guid>();
            // A list rather than a set, so targets are exported in the order panels first name
            // them.
            var loadTargets = new List<Guid>();

            foreach (RhinoObject obj in objects)
            {
                if (obj == null || obj.Geometry == null) continue;
                if (obj.Geometry is TextDot) continue;                    // annotation
                if (AxLayers.IsOnTagTree(doc, obj)) continue;             // our own visualisation

                Dictionary<string, string> attrs = AttrReader.GetAxAttributes(obj);
                if (!includeUntagged && !AxClassify.IsTagged(attrs))
                {
                    // Untagged geometry is skipped; count the skipped geometric objects.
                    if (obj.Geometry is Point || obj.Geometry is Curve || obj.Geometry is Brep
                        || obj.Geometry is Surface || obj.Geometry is Extrusion)
                        res.SkippedUntagged++;
                    continue;
                }

                ExportOne(obj, attrs, tol, model, res);
                // Recorded so the load-target pass below does not export this object a second
                // time.
                exportedIds.Add(obj.Id);
                CollectTargets(attrs, loadTargets);
            }

            // Runs after the main loop because a target may come later in the enumeration or lie
            // outside the selection. Pulled-in targets do not add targets of their own, so this
            // reaches one level only.
            foreach (Guid id in loadTargets)
            {
                if (exportedIds.Contains(id)) continue;
                RhinoObject obj = doc.Objects.FindId(id);
                if (obj == null || obj.IsDeleted)
                {
                    res.Warnings.Add("A load panel names a load-target member that no longer exists ("
                        + id.ToString().Substring(0, 8) + "). Re-pick the panel's targets with AxDomain.");
                    continue;
                }
                ExportOne(obj, AttrReader.GetAxAttributes(obj), tol, model, res);
                exportedIds.Add(id);
                res.Warnings.Add(ObjLabel(obj) + ": exported because a load panel sends its load to it.");
            }

            // The warnings are copied last so that the notes about pulled-in load targets are included.
            model.Warnings = res.Warnings;

            string json = JsonConvert.SerializeObject(model, Formatting.Indented);
            // Overwrites any existing file; Encoding.UTF8 writes a byte-order mark first.
            File.WriteAllText(filePath, json, Encoding.UTF8);
            return res;
        }

        /// <summary>Gathers the GUIDs listed in a panel's Ax_LoadTargets attribute (separated by ';').</summary>
        private static void CollectTargets(Dictionary<string, string> attrs, List<Guid> into)
        {
            string raw;
            // A missing or empty attribute adds nothing; parts that are not GUIDs are ignored
            // without a warning.
            if (!attrs.TryGetValue("Ax_LoadTargets", out raw) || string.IsNullOrEmpty(raw)) return;
            foreach (string part in raw.Split(';'))
            {
                Guid id;
                if (Guid.TryParse(part.Trim(), out id) && !into.Contains(id)) into.Add(id);
            }
        }

        private static void ExportOne(RhinoObject obj, Dictionary<string, string> attrs, double tol,
            ExportModelDto model, ExportResult res)
        {
            string guid = obj.Id.ToString();
            // Mutates the caller's dictionary; Export collects load targets from it afterwards,
            // which is unaffected.
            attrs["Ax_Guid"] = guid;
            string label = ObjLabel(obj);

            // Checked before classification so a tagged mesh gets its own warning instead of the
            // generic one.
            if (obj.Geometry is Mesh)
            {
                res.Warnings.Add(label + ": meshes are not supported - convert it to a planar surface. Skipped.");
                return;
            }

            switch (AxClassify.KindOf(obj, attrs))
            {
                case AxGeomKind.Point:
                    double[] xyz;
                    if (GeometryFlattener.TryFlattenPoint(obj.Geometry, out xyz))
                    {
                        model.Points.Add(new PointDto { Guid = guid, Xyz = xyz, Attrs = attrs });
                        res.PointCount++;
                    }
                    break;

                case AxGeomKind.Domain:
                    ExportDomain(obj, guid, attrs, tol, label, model, res);
                    break;

                case AxGeomKind.Line:
                    FlattenedLine line;
                    string warn;
                    if (!GeometryFlattener.TryFlattenCurve((Curve)obj.Geometry, tol, out line, out warn))
                    {
                        res.Warnings.Add(label + ": the curve could not be converted. Skipped.");
                        break;
                    }
                    if (warn != null) res.Warnings.Add(label + ": " + warn + ".");
                    model.Lines.Add(new LineDto { Guid = guid, Geom = line.Geom, Start = line.Start,
                        End = line.End, ArcMid = line.ArcMid, Points = line.Points, Attrs = attrs });
                    res.LineCount++;
                    break;

                default:
                    if (AxClassify.IsTagged(attrs))
                        res.Warnings.Add(label + ": this geometry type (" + obj.Geometry.ObjectType
                            + ") cannot be exported. Skipped.");
                    break;
            }
        }

        /// <summary>
        /// Surface / polysurface / closed planar curve → one Domain per flattened face with an explicit
        /// contour; point loads of a split object go to the face nearest to each load.
        /// </summary>
        private static void ExportDomain(RhinoObject obj, string guid, Dictionary<string, string> attrs, double tol,
            string label, ExportModelDto model, ExportResult res)
        {
            List<FlattenedFace> faces;
            List<string> warnings;
            if (!GeometryFlattener.TryFlattenDomain(obj.Geometry, tol, out faces, out warnings))
            {
                res.Warnings.Add(label + ": no planar boundary could be extracted. Skipped.");
                return;
            }

            foreach (string w in warnings)
                res.Warnings.Add(label + ": " + w + ".");

            var loads = AttrReader.GetFamily(attrs, "Ax_PointLoad");

            // With several faces each load follows its own point; with a single face the loads stay on it.
            var loadFace = new int[loads.Count];
            if (faces.Count > 1)
                for (int k = 0; k < loads.Count; k++)
                    loadFace[k] = NearestFace(faces, loads[k]);

            // Taken from the source geometry, not the flattened list. A multi-face brep keeps its
            // "_fN" ids even if only one face flattened, matching the ids AxEdgeHinge records.
            bool wasSplit = OriginalFaceCount(obj.Geometry) > 1;

            for (int k = 0; k < faces.Count; k++)
            {
                // Falls back to the list position when a flattened part has no BrepFace (e.g. a
                // closed curve).
                int original = faces[k].Face != null ? faces[k].Face.FaceIndex : k;
                string id = wasSplit ? guid + "_f" + original : guid;

                // A copy, so per-face load edits do not leak into other faces or into `attrs`.
                var faceAttrs = new Dictionary<string, string>(attrs, StringComparer.OrdinalIgnoreCase);
                faceAttrs["Ax_Guid"] = id;

                if (faces.Count > 1)
                {
                    // A face part keeps only the point loads nearest to it.
                    foreach (string key in new List<string>(faceAttrs.Keys))
                        if (string.Equals(AxKeys.BaseKey(key), "Ax_PointLoad", StringComparison.OrdinalIgnoreCase))
                            faceAttrs.Remove(key);

                    int idx = 0;
                    for (int j = 0; j < loads.Count; j++)
                        if (loadFace[j] == k) faceAttrs[AxKeys.FamilyKey("Ax_PointLoad", idx++)] = loads[j];
                }

                model.Domains.Add(new DomainDto { Guid = id, Contour = faces[k].Outer,
                    Holes = faces[k].Holes.Count > 0 ? faces[k].Holes : null, Attrs = faceAttrs });
                res.DomainCount++;
            }
        }

        private static int OriginalFaceCount(GeometryBase g)
        {
            if (g is Brep brep) return brep.Faces.Count;
            if (g is Extrusion extrusion) { Brep b = extrusion.ToBrep(); return b == null ? 1 : b.Faces.Count; }
            return 1;
        }

        /// <summary>
        /// The face nearest a point load (a triple "x;y;z"); a face whose closest point lies outside its trimmed
        /// area has its distance offset so that faces the point lies on are preferred.
        /// </summary>
        private static int NearestFace(List<FlattenedFace> faces, string load)
        {
            LoadRow row;
            // A load that cannot be parsed goes to face 0.
            if (!LoadRow.TryParse(LoadKind.SurfacePoint, load, out row)) return 0;

            var p = new Point3d(row.X, row.Y, row.Z);
            int best = 0;
            double bestD = double.MaxValue;

            for (int j = 0; j < faces.Count; j++)
            {
                BrepFace face = faces[j].Face;
                double u, v;
                if (face == null || !face.ClosestPoint(p, out u, out v)) continue;

                double d = face.PointAt(u, v).DistanceTo(p);
                // Pushes faces the point lies outside of behind every face it lies on. An inside
                // face 5.0 away beats an outside face 0.1 away (0.1 + 1e9). If no face yields a
                // closest point, the result stays 0.
                if (face.IsPointOnFace(u, v) == PointFaceRelation.Exterior) d += 1e9;

                if (d < bestD) { bestD = d; best = j; }
            }
            return best;
        }

        private static string ObjLabel(RhinoObject obj)
        {
            // First eight hex digits of the GUID, enough to find the object by eye.
            string id = obj.Id.ToString().Substring(0, 8);
            string name = obj.Attributes.Name;
            return string.IsNullOrEmpty(name) ? "Object " + id : "'" + name + "' (" + id + ")";
        }
    }
}
