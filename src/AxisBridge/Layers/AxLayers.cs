using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;

namespace AxisBridge.Layers
{
    /// <summary>
    /// Layer-tree helpers for the generated AxTag visualisation tree and the AxLayer tidy tree.
    /// </summary>
    public static class AxLayers
    {
        public const string Sep = "::";                 // Rhino's separator of nested layer names
        public const string TagRoot = "AxTag";
        public const string TidyRoot = "AxLayer";
        public const string TidyLines = "AxLine";
        public const string TidyDomains = "AxDomain";
        public const string TidyPanels = "AxLoadPanel";
        public const string TidyPoints = "AxPoint";

        /// <summary>True when the object lives somewhere in the generated visualisation tree.</summary>
        public static bool IsOnTagTree(RhinoDoc doc, RhinoObject obj)
        {
            return IsUnder(doc, obj, TagRoot);
        }

        /// <summary>True when the object sits somewhere in the AxLayer tidy tree.</summary>
        public static bool IsOnTidyTree(RhinoDoc doc, RhinoObject obj)
        {
            return IsUnder(doc, obj, TidyRoot);
        }

        /// <summary>True when the object sits somewhere under the named layer tree ('AxTag' or 'AxLayer').</summary>
        public static bool IsUnder(RhinoDoc doc, RhinoObject obj, string rootName)
        {
            if (doc == null || obj == null) return false;
            Layer layer = doc.Layers.FindIndex(obj.Attributes.LayerIndex);
            if (layer == null) return false;
            string p = layer.FullPath;
            // Exact root or root followed by the separator, so a layer such as "AxTagged" is not
            // matched; case is ignored.
            return p.Equals(rootName, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(rootName + Sep, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates a nested layer (e.g. "AxTag::AxLine::Member::Part772::NodeLoad").
        /// leafColor is applied only to the deepest layer; parents keep their colour.
        /// </summary>
        public static int EnsureLayer(RhinoDoc doc, string fullPath, Color? leafColor = null)
        {
            if (doc == null || string.IsNullOrEmpty(fullPath)) return -1;

            // Empty segments from "::::" or a leading separator are dropped, so no unnamed layers
            // are created.
            string[] segs = fullPath.Split(new[] { Sep }, StringSplitOptions.RemoveEmptyEntries);
            Guid parentId = Guid.Empty;
            string accumulated = null;
            int leafIndex = -1;

            foreach (string seg in segs)
            {
                accumulated = accumulated == null ? seg : accumulated + Sep + seg;

                // Existing layers are found by full path and reused, so repeated calls create
                // nothing new.
                int existing = doc.Layers.FindByFullPath(accumulated,
                    RhinoMath.UnsetIntIndex);
                if (existing >= 0)
                {
                    leafIndex = existing;
                    parentId = doc.Layers[existing].Id;
                    continue;
                }

                var layer = new Layer { Name = seg };
                if (parentId != Guid.Empty) layer.ParentLayerId = parentId;
                leafIndex = doc.Layers.Add(layer);
                // On failure -1 is returned; parents already added in this call stay in the
                // document.
                if (leafIndex < 0) return -1;
                parentId = doc.Layers[leafIndex].Id;
            }

            if (leafColor.HasValue && leafIndex >= 0)
                doc.Layers[leafIndex].Color = leafColor.Value;

            return leafIndex;
        }

        /// <summary>
        /// Hard-deletes every object whose layer sits anywhere under the named layer tree
        /// ('AxTag' or 'AxLayer'), then removes the layers. Returns the number of objects deleted.
        /// </summary>
        public static int DeleteTree(RhinoDoc doc, string rootName)
        {
            if (doc == null) return 0;
            int rootIndex = doc.Layers.FindByFullPath(rootName,
                RhinoMath.UnsetIntIndex);
            if (rootIndex < 0) return 0;

            var matching = new List<int>();
            for (int i = 0; i < doc.Layers.Count; i++)
            {
                Layer layer = doc.Layers[i];
                if (layer.IsDeleted) continue;
                // The root is matched by index and descendants by path prefix, case-insensitively.
                if (i == rootIndex || layer.FullPath.StartsWith(rootName + Sep,
                        StringComparison.OrdinalIgnoreCase))
                    matching.Add(i);
            }

            int deleted = 0;
            foreach (int li in matching)
            {
                // Objects go first so every layer is empty by the time it is deleted.
                RhinoObject[] objs = doc.Objects.FindByLayer(doc.Layers[li]);
                if (objs == null) continue;
                foreach (RhinoObject o in objs)
                    if (doc.Objects.Delete(o, true)) deleted++;
            }

            // delete the deepest layers first so parents are empty by the time they go
            matching.Sort(delegate(int a, int b)
            {
                // Longest path first. "AxTag::AxLine" (13 characters) is deleted before "AxTag"
                // (5).
                return doc.Layers[b].FullPath.Length.CompareTo(doc.Layers[a].FullPath.Length);
            });
            foreach (int li in matching)
                doc.Layers.Delete(li, true);

            return deleted;
        }
    }
}
