/*
 * Writes edits back into Rhino objects' user strings. ApplyEdit sets or deletes scalar keys and
 * rewrites each family from scratch. It then runs CleanUp to drop keys that AxSchema says don't
 * apply to the object's current type, stamps Ax_Guid with the object id and commits. RestampGuids
 * only refreshes Ax_Guid, and ClearAxAttributes removes every Ax_ key. Each method commits object
 * by object and redraws the views once at the end.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;

namespace AxisBridge.Attributes
{
    public static class AttrWriter
    {
        /// <summary>
        /// Returns the number of non-null objects edited, or 0 if any argument is null. The same
        /// kind is applied to every object, so callers should pass objects of one geometric kind.
        /// </summary>
        public static int ApplyEdit(RhinoDoc doc, IEnumerable<RhinoObject> objects, AttrEdit edit, AxGeomKind kind)
        {
            if (doc == null || objects == null || edit == null) return 0;
            int count = 0;

            foreach (RhinoObject obj in objects)
            {
                if (obj == null) continue;
                ObjectAttributes a = obj.Attributes;

                foreach (var kv in edit.Scalars)
                {
                    string v = kv.Value == null ? "" : kv.Value.Trim();
                    // A blank or "-" value means delete the key, which mirrors how AttrReader and
                    // SelectionState read blanks.
                    if (v.Length == 0 || v == "-") a.DeleteUserString(kv.Key);
                    else a.SetUserString(kv.Key, v);
                }

                foreach (var kv in edit.Families)
                {
                    // All existing members of the family are removed first, so the new list fully
                    // replaces the old one instead of merging with it.
                    foreach (string key in KeysOf(a))
                        if (string.Equals(AxKeys.BaseKey(key), kv.Key, StringComparison.OrdinalIgnoreCase))
                            a.DeleteUserString(key);

                    // i advances only when a value is written, so blank entries leave no gaps. For
                    // example, ["a", " ", "b"] is written at indices 0 and 1.
                    int i = 0;
                    foreach (string value in kv.Value)
                    {
                        if (string.IsNullOrWhiteSpace(value)) continue;
                        a.SetUserString(AxKeys.FamilyKey(kv.Key, i), value.Trim());
                        i++;
                    }
                }

                // Cleanup runs after the edits so it sees the new Ax_Type or Ax_FEType. For
                // example, retyping a Beam to Truss drops Ax_Release, provided AxKeys.IsKnown
                // recognises that key.
                CleanUp(a, kind);
                a.SetUserString("Ax_Guid", obj.Id.ToString());
                obj.CommitChanges();
                count++;
            }

            doc.Views.Redraw();
            return count;
        }

        private static void CleanUp(ObjectAttributes a, AxGeomKind kind)
        {
            string lineType = a.GetUserString("Ax_Type");
            string domainType = a.GetUserString("Ax_FEType");

            // Only Ax_ keys are judged; other user strings are never touched.
            foreach (string key in KeysOf(a))
            {
                if (!key.StartsWith("Ax_", StringComparison.OrdinalIgnoreCase)) continue;
                string baseKey = AxKeys.BaseKey(key);

                bool keep;
                switch (kind)
                {
                    case AxGeomKind.Line:   keep = AxSchema.LineKeyApplies(lineType, baseKey);    break;
                    case AxGeomKind.Domain: keep = AxSchema.SurfaceKeyApplies(domainType, baseKey); break;
                    case AxGeomKind.Point:  keep = AxSchema.PointKeyApplies(baseKey);             break;
                    // Objects of kind Other keep every key.
                    default:                keep = true;                                          break;
                }

                if (!keep) a.DeleteUserString(key);
            }
        }

        private static List<string> KeysOf(ObjectAttributes a)
        {
            var keys = new List<string>();
            var nv = a.GetUserStrings();
            for (int i = 0; i < nv.Count; i++) keys.Add(nv.GetKey(i));
            return keys;
        }

        public static void RestampGuids(RhinoDoc doc, IEnumerable<RhinoObject> objects, out int stamped, out int stale)
        {
            stamped = 0;
            stale = 0;
            if (doc == null || objects == null) return;

            foreach (RhinoObject obj in objects)
            {
                // Objects without any Ax_ key are skipped, so plain geometry never gains an
                // Ax_Guid.
                if (obj == null || !AxClassify.HasAnyAxAttribute(obj)) continue;

                string id = obj.Id.ToString();
                string existing = obj.Attributes.GetUserString("Ax_Guid");
                if (string.Equals(existing, id, StringComparison.OrdinalIgnoreCase)) continue;

                // stale counts objects whose stored id differed from the current Id. stamped also
                // includes objects that had no Ax_Guid at all.
                if (!string.IsNullOrEmpty(existing)) stale++;
                obj.Attributes.SetUserString("Ax_Guid", id);
                obj.CommitChanges();
                stamped++;
            }

            doc.Views.Redraw();
        }

        public static void ClearAxAttributes(RhinoDoc doc, IEnumerable<RhinoObject> objects)
        {
            if (doc == null || objects == null) return;
            foreach (RhinoObject obj in objects)
            {
                if (obj == null) continue;
                foreach (string key in KeysOf(obj.Attributes))
                    if (key.StartsWith("Ax_", StringComparison.OrdinalIgnoreCase))
                        obj.Attributes.DeleteUserString(key);
                obj.CommitChanges();
            }
            doc.Views.Redraw();
        }
    }
}
