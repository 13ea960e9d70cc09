/*
 * Turns Rhino geometry into plain coordinate arrays and the JSON transfer objects of the export
 * file. TryFlattenPoint, TryFlattenCurve and TryFlattenDomain each test one geometry and, on
 * success, hand back double[] triples built by ToArray. A curve becomes a line, a three-point arc
 * or a polyline, and a Brep, surface, extrusion or closed curve becomes outer and hole loops.
 * Curve and loop flattening both fall back to segmenting at the document tolerance, with at most 5
 * degrees of turn per segment, and then drop segments shorter than the tolerance. The DTO classes
 * fix the JSON property names, and ExportModelDto holds a whole file.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using AxisBridge.Attributes;

namespace AxisBridge.Export
{
    // ---- JSON DTOs of the export file ----------------------------------------------

    public class SourceDto
    {
        [JsonProperty("file")] public string File { get; set; } = "";
        [JsonProperty("unitSystem")] public string UnitSystem { get; set; } = "";
        [JsonProperty("tolerance")] public double Tolerance { get; set; } = 0.001;
    }

    public class PointDto
    {
        [JsonProperty("guid")] public string Guid { get; set; } = "";
        /// <summary>
        /// Xyz starts as a three-element zero array, so an unset point serialises as [0,0,0] rather
        /// than null.
        /// </summary>
        [JsonProperty("xyz")] public double[] Xyz { get; set; } = new double[3];
        /// <summary>
        /// Keys compare case-insensitively, so keys added here that differ only in letter case
        /// share one entry.
        /// </summary>
        [JsonProperty("attrs")] public Dictionary<string, string> Attrs { get; set; }
            = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }

    public class LineDto
    {
        [JsonProperty("guid")] public string Guid { get; set; } = "";
        /// <summary>"line" | "polyline" | "arc"</summary>
        [JsonProperty("geom")] public string Geom { get; set; } = "line";
        [JsonProperty("start")] public double[] Start { get; set; } = new double[3];
        [JsonProperty("end")] public double[] End { get; set; } = new double[3];
        /// <summary>three-point circular arc, when Geom == "arc"</summary>
        [JsonProperty("arcMid", NullValueHandling = NullValueHandling.Ignore)] public double[] ArcMid { get; set; }
        /// <summary>polyline vertices, when Geom == "polyline"</summary>
        [JsonProperty("points", NullValueHandling = NullValueHandling.Ignore)] public List<double[]> Points { get; set; }
        [JsonProperty("attrs")] public Dictionary<string, string> Attrs { get; set; }
            = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }

    public class DomainDto
    {
        [JsonProperty("guid")] public string Guid { get; set; } = "";
        /// <summary>outer boundary; last point is NOT repeated</summary>
        [JsonProperty("contour")] public List<double[]> Contour { get; set; } = new List<double[]>();
        /// <summary>inner boundaries (faces with holes); omitted when null</summary>
        [JsonProperty("holes", NullValueHandling = NullValueHandling.Ignore)] public List<List<double[]>> Holes { get; set; }
        [JsonProperty("attrs")] public Dictionary<string, string> Attrs { get; set; }
            = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }

    public class ExportModelDto
    {
        /// <summary>
        /// Schema version written into the file unless a caller overrides it.
        /// </summary>
        [JsonProperty("schema")] public int Schema { get; set; } = 2;
        [JsonProperty("source")] public SourceDto Source { get; set; } = new SourceDto();
        [JsonProperty("library")] public Library.AxLibrary Library { get; set; } = new Library.AxLibrary();
        [JsonProperty("points")] public List<PointDto> Points { get; set; } = new List<PointDto>();
        [JsonProperty("lines")] public List<LineDto> Lines { get; set; } = new List<LineDto>();
        [JsonProperty("domains")] public List<DomainDto> Domains { get; set; } = new List<DomainDto>();
        [JsonProperty("warnings")] public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>
    /// In-memory form of one flattened curve, with LineDto's geometry fields but no guid or
    /// attributes; ArcMid is set only for arcs and Points only for polylines.
    /// </summary>
    public class FlattenedLine
    {
        public string Geom = "line";
        public double[] Start = new double[3];
        public double[] End = new double[3];
        public double[] ArcMid;
        public List<double[]> Points;   // polyline vertices, Geom == "polyline"
    }

    /// <summary>
    /// Outer and every hole that TryFlattenDomain keeps hold at least three points, with no
    /// repeated closing point.
    /// </summary>
    public class FlattenedFace
    {
        public BrepFace Face;                 // null when the face came from a closed curve
        public List<double[]> Outer = new List<double[]>();
        public List<List<double[]>> Holes = new List<List<double[]>>();
    }

    public static class GeometryFlattener
    {
        /// <summary>
        /// Coordinates go in X, Y, Z order, the layout of every coordinate array built here.
        /// </summary>
        public static double[] ToArray(Point3d pt) => new[] { pt.X, pt.Y, pt.Z };

        // ---------------------------------------------------------------------------
        public static bool TryFlattenPoint(GeometryBase geom, out double[] xyz)
        {
            // xyz stays null for anything that is not a point object; point clouds and meshes also
            // return false.
            xyz = null;
            if (geom is Rhino.Geometry.Point point)
            {
                xyz = ToArray(point.Location);
                return true;
            }
            return false;
        }

        // ---------------------------------------------------------------------------
        /// <summary>Straight line stays a line; an open circular arc becomes geom="arc";
        /// anything else becomes a polyline, segmented at the document tolerance with a
        /// warning when it is not one already.</summary>
        public static bool TryFlattenCurve(Curve curve, double tolerance, out FlattenedLine line, out string warning)
        {
            line = null;
            warning = null;
            if (curve == null) return false;

            // Closed curves are excluded because their start and end coincide, so a line built
            // from them would have zero length.
            if (curve.IsLinear(tolerance) && !curve.IsClosed)
            {
                line = new FlattenedLine
                {
                    Geom = "line",
                    Start = ToArray(curve.PointAtStart),
                    End = ToArray(curve.PointAtEnd)
                };
                return true;
            }

            // A full circle passes TryGetArc but is rejected by IsCircle, since its start, end and
            // mid points give only two distinct points; it falls through and is segmented below.
            if (curve.TryGetArc(out Arc arc, tolerance) && !arc.IsCircle)
            {
                line = new FlattenedLine
                {
                    Geom = "arc",
                    Start = ToArray(arc.StartPoint),
                    End = ToArray(arc.EndPoint),
                    ArcMid = ToArray(arc.MidPoint)
                };
                return true;
            }

            // TryGetPolyline succeeds only for curves that already consist of straight segments,
            // so the warning is set only when real segmentation happens.
            if (!curve.TryGetPolyline(out Polyline flat))
            {
                // Example: a curve that turns through 90 degrees needs at least 18 segments under
                // the PI/36 (5 degree) limit.
                PolylineCurve approx = curve.ToPolyline(0, 0, System.Math.PI / 36.0, 0, 0, tolerance, 0, 0, true);
                flat = approx?.ToPolyline();
                warning = "a curved (non-arc) member was segmented into straight pieces at the document tolerance";
            }
            if (flat == null || flat.Count < 2) return false;
            // Removing segments shorter than the tolerance can leave fewer than two points, hence
            // the second count check.
            flat.DeleteShortSegments(tolerance);
            if (flat.Count < 2) return false;
            // Exactly two points after cleanup means one straight piece, exported as a plain line.
            if (flat.Count == 2)
            {
                line = new FlattenedLine { Geom = "line", Start = ToArray(flat[0]), End = ToArray(flat[1]) };
            }
            else
            {
                // multi-segment polyline (see FlattenedLine.Points).
                line = new FlattenedLine
                {
                    Geom = "polyline",
                    Start = ToArray(flat[0]),
                    End = ToArray(flat[flat.Count - 1]),
                    Points = new List<double[]>()
                };
                // Points repeats the start and end vertices as its first and last entries.
                foreach (var pt in flat) line.Points.Add(ToArray(pt));
            }
            return true;
        }

        // ---------------------------------------------------------------------------
        /// <summary>Accepts a Brep, Surface or Extrusion (one FlattenedFace per face that has
        /// a usable outer boundary) or a closed Curve (one face, no holes). Non-planar input
        /// is kept and listed with a warning.</summary>
        public static bool TryFlattenDomain(GeometryBase geom, double tolerance,
                                            out List<FlattenedFace> faces, out List<string> warnings)
        {
            faces = new List<FlattenedFace>();
            warnings = new List<string>();

            // Extrusions and bare surfaces are converted to Breps so that one face loop handles
            // all three kinds.
            if (geom is Extrusion extrusion)
                geom = extrusion.ToBrep();
            else if (geom is Surface surface)
                geom = surface.ToBrep();

            if (geom is Brep brep)
            {
                foreach (BrepFace face in brep.Faces)
                {
                    // Faces are tested at ten times the tolerance, looser than the closed-curve
                    // test; a non-planar face is still exported and only warned about.
                    if (!face.IsPlanar(tolerance * 10))
                        warnings.Add($"face {face.FaceIndex} is not planar - AxisVM may reject it");

                    var flat = new FlattenedFace { Face = face };
                    // Only outer and inner loops are used; loops of any other type, and loops that
                    // flatten to fewer than three points, are dropped without a warning.
                    foreach (BrepLoop loop in face.Loops)
                    {
                        var pts = LoopPoints(loop.To3dCurve(), tolerance);
                        if (pts == null || pts.Count < 3) continue;
                        if (loop.LoopType == BrepLoopType.Outer) flat.Outer = pts;
                        else if (loop.LoopType == BrepLoopType.Inner) flat.Holes.Add(pts);
                    }
                    // A face whose outer loop could not be flattened is skipped with a warning
                    // rather than failing the whole Brep.
                    if (flat.Outer.Count >= 3) faces.Add(flat);
                    else warnings.Add($"face {face.FaceIndex} has no usable outer boundary - skipped");
                }
                // True as soon as one face survives, even when other faces were skipped.
                return faces.Count > 0;
            }

            // Open curves and any other geometry type end in false without a warning.
            if (geom is Curve closed && closed.IsClosed)
            {
                if (!closed.IsPlanar(tolerance))
                    warnings.Add("the closed curve is not planar - AxisVM may reject it");
                var pts = LoopPoints(closed, tolerance);
                if (pts != null && pts.Count >= 3) { faces.Add(new FlattenedFace { Outer = pts }); return true; }
            }
            return false;
        }

        /// <summary>
        /// Reduces one boundary curve to its distinct vertices and leaves out the closing point of
        /// a closed polyline, matching DomainDto.Contour; a closed triangle has four polyline
        /// points, and Count - 1 = 3 are kept.
        /// </summary>
        private static List<double[]> LoopPoints(Curve c, double tolerance)
        {
            if (c == null) return null;
            if (!c.TryGetPolyline(out Polyline flat))
            {
                PolylineCurve approx = c.ToPolyline(0, 0, System.Math.PI / 36.0, 0, 0, tolerance, 0, 0, true); // <=5 deg
                flat = approx?.ToPolyline();
            }
            if (flat == null) return null;
            flat.DeleteShortSegments(tolerance);
            // This check runs before the closing point is dropped, so a closed loop with two
            // distinct points returns two entries and the callers' own check for three rejects it.
            if (flat.Count < 3) return null;

            int n = flat.IsClosed ? flat.Count - 1 : flat.Count;
            var list = new List<double[]>();
            for (int i = 0; i < n; i++) list.Add(ToArray(flat[i]));
            return list;
        }
    }

    /// <summary>
    /// Summary of one export run: counts of each exported kind, the file path and the warnings
    /// gathered.
    /// </summary>
    public class ExportResult
    {
        public int PointCount;
        public int LineCount;
        public int DomainCount;
        public int SkippedUntagged;
        public string FilePath;
        public List<string> Warnings = new List<string>();
    }
}
