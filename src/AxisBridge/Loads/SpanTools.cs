/*
 * Turns a span-direction attribute value into a horizontal unit vector, either fixed by the user
 * (x, y or three comma-separated components) or derived from a panel outline. The automatic cases
 * project the outline onto XY, take its convex hull, and test each hull edge as one side of a
 * bounding rectangle to find the rectangle with the smallest area. They return that rectangle's
 * shorter side, or its perpendicular for the autolong values. Outlines supplies point loops from
 * the flattened faces of a Rhino object, and VectorText writes a vector in the "x,y,0" form that
 * Resolve reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace AxisBridge.Loads
{
    /// <summary>
    /// Span direction of area loads. The direction may be fixed by the user or chosen
    /// automatically as the shorter principal span of the panel outline.
    /// </summary>
    public static class SpanTools
    {
        public const string AutoLong = "autolong";

        public static bool IsAutoLong(string value)
        {
            // Spaces, dashes and underscores are removed, so "Auto-Long", "auto long" and "LONGER"
            // all match.
            string s = (value ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
            return s == AutoLong || s == "longer" || s == "autolonger";
        }

        /// <summary>Direction of the shorter side of the smallest-area XY bounding rectangle of the outline.</summary>
        public static bool ShortSpan(IList<Point3d> rawOutline, out Vector3d dir)
        {
            // dir is the X axis whenever false is returned.
            dir = Vector3d.XAxis;
            if (rawOutline == null || rawOutline.Count < 3) return false;
            var hull = ConvexHullXY(rawOutline);
            if (hull.Count < 3) return false;

            double best = double.MaxValue;
            bool found = false;
            for (int i = 0; i < hull.Count; i++)
            {
                var a = hull[i];
                var b = hull[(i + 1) % hull.Count];
                double ex = b.X - a.X, ey = b.Y - a.Y;
                double length = Math.Sqrt(ex * ex + ey * ey);
                // Zero-length edges from coincident points would give no direction, so they are
                // skipped.
                if (length < 1e-9) continue;
                double ux = ex / length, uy = ey / length;
                double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
                foreach (var p in hull)
                {
                    // u is measured along the edge and v across it; their ranges give the
                    // rectangle's sides.
                    double u = p.X * ux + p.Y * uy;
                    double v = -p.X * uy + p.Y * ux;
                    minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
                    minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
                }
                double du = maxU - minU, dv = maxV - minV;
                // A rectangle no smaller than the best one within 1e-12 is skipped, so ties keep
                // the earlier edge.
                if (du * dv >= best - 1e-12) continue;
                best = du * dv;
                found = true;
                // For a 10 by 4 panel along X, the edge (1,0) gives du=10 and dv=4, so dir becomes
                // (0,1,0), the 4-long span.
                dir = du <= dv ? new Vector3d(ux, uy, 0) : new Vector3d(-uy, ux, 0);
            }
            // A collinear outline has zero area and returns false.
            return found && best > 1e-12;
        }

        public static List<Point3d> ConvexHullXY(IList<Point3d> pts)
        {
            var p = new List<Point3d>(pts);
            // Sorting by X, then by Y, orders the points for the lower and upper hull passes.
            p.Sort((a, b) => a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
            if (p.Count < 3) return p;
            Func<Point3d, Point3d, Point3d, double> cross = (o, a, b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
            var h = new List<Point3d>();
            for (int i = 0; i < p.Count; i++)
            {
                while (h.Count >= 2 && cross(h[h.Count - 2], h[h.Count - 1], p[i]) <= 1e-12) h.RemoveAt(h.Count - 1);
                h.Add(p[i]);
            }
            // The upper pass never pops below this size, so the finished lower hull stays intact.
            int lower = h.Count + 1;
            for (int i = p.Count - 2; i >= 0; i--)
            {
                while (h.Count >= lower && cross(h[h.Count - 2], h[h.Count - 1], p[i]) <= 1e-12) h.RemoveAt(h.Count - 1);
                h.Add(p[i]);
            }
            // The last point added repeats the first one, so it is removed.
            h.RemoveAt(h.Count - 1);
            return h;
        }

        public static bool Resolve(string value, IList<Point3d> outline, out Vector3d dir)
        {
            dir = Vector3d.XAxis;
            string s = (value ?? "").Trim().ToLowerInvariant();
            // Empty, "auto", "0" and "-" all select the shorter span.
            if (s.Length == 0 || s == "auto" || s == "0" || s == "-")
                return ShortSpan(outline, out dir);
            if (IsAutoLong(s))
            {
                if (!ShortSpan(outline, out dir)) return false;
                // Rotating the short-span vector 90 degrees in XY gives the longer span.
                dir = new Vector3d(-dir.Y, dir.X, 0);
                return true;
            }
            if (s == "x") { dir = Vector3d.XAxis; return true; }
            if (s == "y") { dir = Vector3d.YAxis; return true; }
            string[] parts = s.Split(',');
            // "1,1,0" gives (0.707,0.707,0); any Z component is dropped.
            if (parts.Length != 3) return false;
            double[] n = new double[3];
            for (int i = 0; i < 3; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n[i]))
                    return false;
            dir = new Vector3d(n[0], n[1], 0);
            // Unitize fails for a zero vector, for example "0,0,1" after dropping Z.
            return dir.Unitize();
        }

        public static List<List<Point3d>> Outlines(RhinoObject obj, double tol)
        {
            var outlines = new List<List<Point3d>>();
            List<Export.FlattenedFace> faces;
            List<string> warnings;
            // A null object, missing geometry or a failed flattening gives an empty list; warnings
            // are discarded.
            if (obj == null || obj.Geometry == null || !Export.GeometryFlattener.TryFlattenDomain(obj.Geometry, tol, out faces, out warnings)) return outlines;
            foreach (var face in faces)
            {
                var loop = new List<Point3d>();
                // Only the outer loop of each face is used, so holes do not affect the span.
                foreach (var p in face.Outer) loop.Add(new Point3d(p[0], p[1], p[2]));
                if (loop.Count >= 3) outlines.Add(loop);
            }
            return outlines;
        }

        public static string VectorText(Vector3d v)
        {
            // Z is dropped, so a vertical vector cannot be unitized and gives an empty string.
            v.Z = 0;
            if (!v.Unitize()) return "";
            // Four decimals at most: (3,4,0) gives "0.6,0.8,0".
            return string.Format(CultureInfo.InvariantCulture, "{0:0.####},{1:0.####},0", v.X, v.Y);
        }
    }
}
