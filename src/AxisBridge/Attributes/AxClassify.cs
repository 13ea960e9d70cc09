/*
 * Answers questions about an object and its Ax attributes: whether it carries any, which geometric
 * kind it is, its type name, and a representative point. Type names go through the AxSchema
 * normalizers. When a type can't be recognised they fall back to the capitalised raw text, or to
 * "Untyped" when the value is absent.
 */
using System;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace AxisBridge.Attributes
{
    /// <summary>
    /// Domain covers breps, surfaces, extrusions, and closed curves that carry Ax_FEType.
    /// </summary>
    public enum AxGeomKind { Point, Line, Domain, Other }

    public static class AxClassify
    {
        public static bool HasAnyAxAttribute(RhinoObject obj)
        {
            if (obj == null) return false;
            var nv = obj.Attributes.GetUserStrings();
            for (int i = 0; i < nv.Count; i++)
                if (nv.GetKey(i).StartsWith("Ax_", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Takes attributes as read by AttrReader. A set holding only Ax_Guid counts as untagged,
        /// because Ax_Guid alone is just the id stamp.
        /// </summary>
        public static bool IsTagged(IDictionary<string, string> attrs)
        {
            if (attrs == null) return false;
            foreach (var key in attrs.Keys)
                if (!string.Equals(key, "Ax_Guid", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static AxGeomKind KindOf(RhinoObject obj, IDictionary<string, string> attrs)
        {
            var g = obj == null ? null : obj.Geometry;
            if (g == null) return AxGeomKind.Other;
            if (g is Point) return AxGeomKind.Point;
            // Breps and surfaces are checked before the generic Curve test. A closed curve becomes
            // a Domain only when Ax_FEType is present; otherwise it falls through to Line.
            if (g is Brep || g is Surface || g is Extrusion
                || (g is Curve cc && cc.IsClosed && attrs != null && attrs.ContainsKey("Ax_FEType")))
                return AxGeomKind.Domain;
            if (g is Curve) return AxGeomKind.Line;
            return AxGeomKind.Other;
        }

        public static string LineTypeName(IDictionary<string, string> attrs)
        {
            string raw = Get(attrs, "Ax_Type");
            if (string.IsNullOrEmpty(raw)) return "Untyped";
            // An unrecognised type is shown capitalised, so "girder" displays as "Girder".
            return AxSchema.NormalizeLineType(raw) ?? Capitalize(raw.Trim());
        }

        public static string DomainTypeName(IDictionary<string, string> attrs)
        {
            string raw = Get(attrs, "Ax_FEType");
            if (string.IsNullOrEmpty(raw)) return "Untyped";
            return AxSchema.NormalizeSurfaceType(raw) ?? Capitalize(raw.Trim());
        }

        public static bool IsLoadPanel(IDictionary<string, string> attrs)
            => AxSchema.IsLoadPanel(AxSchema.NormalizeSurfaceType(Get(attrs, "Ax_FEType")));

        public static string PointTypeName(IDictionary<string, string> attrs)
        {
            bool support = attrs != null && attrs.ContainsKey("Ax_Support");
            // A support is detected by the key's presence alone, even with a blank value. A load
            // needs at least one non-blank Ax_NodalLoad family entry.
            bool load = attrs != null && AttrReader.GetFamily(attrs, "Ax_NodalLoad").Count > 0;
            if (support && load) return "SupportAndLoad";
            if (support) return "Support";
            if (load) return "Load";
            return "Plain";
        }

        public static Point3d AnchorOf(RhinoObject obj)
        {
            var g = obj == null ? null : obj.Geometry;
            if (g is Point pt)      return pt.Location;
            // This is the point at the middle of the parameter domain, which is not necessarily
            // the midpoint by length.
            if (g is Curve crv)     return crv.PointAt(crv.Domain.Mid);
            // Uses the area centroid, falling back to the bounding-box centre when the computation
            // returns null.
            if (g is Brep br)       { var amp = AreaMassProperties.Compute(br); return amp != null ? amp.Centroid : br.GetBoundingBox(true).Center; }
            if (g is Extrusion ex)  { var brep = ex.ToBrep(); var amp = brep != null ? AreaMassProperties.Compute(brep) : null;
                                      return amp != null ? amp.Centroid : ex.GetBoundingBox(true).Center; }
            if (g is Surface sf)    { var brep = sf.ToBrep(); var amp = brep != null ? AreaMassProperties.Compute(brep) : null;
                                      return amp != null ? amp.Centroid : sf.GetBoundingBox(true).Center; }
            // Any other geometry uses its bounding-box centre; null geometry gives the origin.
            return g == null ? Point3d.Origin : g.GetBoundingBox(true).Center;
        }

        private static string Get(IDictionary<string, string> attrs, string key)
        {
            if (attrs == null) return null;
            return attrs.TryGetValue(key, out var v) ? v : null;
        }

        private static string Capitalize(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
