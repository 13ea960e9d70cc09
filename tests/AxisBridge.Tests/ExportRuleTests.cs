using System;
using System.IO;
using System.Linq;
using AxisBridge.Export;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace AxisBridge.Tests
{
    /// <summary>The content of the export file, through ModelExporter.Export as AxExport calls it.</summary>
    public class ExportRuleTests
    {
        static RhinoObject Named(RhinoDoc doc, string name) => doc.Objects.First(o => o.Attributes.Name == name);

        /// <summary>
        /// The export is written to a fresh temp file and parsed back, so assertions see the file
        /// as written.
        /// </summary>
        static JObject Export(RhinoDoc doc, bool includeUntagged, out ExportResult result)
        {
            string file = Path.GetTempFileName();
            result = ModelExporter.Export(doc, file, false, includeUntagged);
            return JObject.Parse(File.ReadAllText(file));
        }

        static JToken Line(JObject json, RhinoObject o) => json["lines"].Single(l => (string)l["guid"] == o.Id.ToString());

        [Fact]
        public void CurvesExportAsLineArcPolylineOrSegments()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            doc.Objects.AddCurve(new ArcCurve(new Arc(new Point3d(0, 0, 0), 1000)), new ObjectAttributes { Name = "Circle" });
            foreach (string name in new[] { "Line", "Polyline", "Arc", "Circle" })
                Named(doc, name).Attributes.SetUserString("Ax_Type", "Beam");

            JObject json = Export(doc, false, out ExportResult result);
            Assert.Equal("line", (string)Line(json, Named(doc, "Line"))["geom"]);
            Assert.Equal(4, Line(json, Named(doc, "Polyline"))["points"].Count());
            JToken arc = Line(json, Named(doc, "Arc"));
            Assert.Equal("arc", (string)arc["geom"]);
            // The midpoint Y is compared to 6 decimal places.
            Assert.Equal(13500, (double)arc["arcMid"][1], 6);
            JToken circle = Line(json, Named(doc, "Circle"));
            Assert.Equal("polyline", (string)circle["geom"]);
            // A full circle is not kept as an arc. It is segmented into a 73-point polyline, and a
            // warning is raised.
            Assert.Equal(73, circle["points"].Count());
            Assert.Contains(result.Warnings, w => w.StartsWith("'Circle'") && w.Contains("segmented"));
        }

        [Fact]
        public void EachFaceIsADomainWithItsHolesAndNearestPointLoads()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            RhinoObject split = Named(doc, "Split slab"), holed = Named(doc, "Slab with hole");
            split.Attributes.SetUserString("Ax_FEType", "Shell");
            // Each point load goes to the face nearest its "at" point: 1000,21000 to f0, and
            // 6000,22000 to f1.
            split.Attributes.SetUserString("Ax_PointLoad", "LC=Dead; sys=Global; at=6000,22000,0; F=0,0,-10");
            split.Attributes.SetUserString("Ax_PointLoad.1", "LC=Dead; sys=Global; at=1000,21000,0; F=0,0,-20");
            holed.Attributes.SetUserString("Ax_FEType", "Plate");
            Named(doc, "Panel outline").Attributes.SetUserString("Ax_FEType", "Shell");

            JObject json = Export(doc, false, out _);
            JToken f0 = json["domains"].Single(d => (string)d["guid"] == split.Id + "_f0");
            JToken f1 = json["domains"].Single(d => (string)d["guid"] == split.Id + "_f1");
            Assert.Contains("F=0,0,-20", (string)f0["attrs"]["Ax_PointLoad"]);
            Assert.Contains("F=0,0,-10", (string)f1["attrs"]["Ax_PointLoad"]);
            // On the face it lands on, a load is stored under the base key, without its ".1"
            // suffix.
            Assert.Null(f1["attrs"]["Ax_PointLoad.1"]);
            JToken h = json["domains"].Single(d => (string)d["guid"] == holed.Id.ToString());
            Assert.Equal(4, h["contour"].Count());
            // Holes are exported apart from the outer contour of four points.
            Assert.Equal(12000, (double)h["holes"][0][0][0]);
            Assert.Equal(4, json["domains"].Single(d => (string)d["guid"] == Named(doc, "Panel outline").Id.ToString())["contour"].Count());
        }

        [Fact]
        public void UntaggedGeometryIsSkippedUnlessIncludedAndTagsNeverExport()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            // Items on AxTag layers never export, even when untagged geometry is included.
            int tagLayer = Layers.AxLayers.EnsureLayer(doc, "AxTag::Section");
            doc.Objects.AddTextDot(new TextDot("IPE300", Point3d.Origin), new ObjectAttributes { LayerIndex = tagLayer });
            doc.Objects.AddCurve(new LineCurve(Point3d.Origin, new Point3d(1, 0, 0)), new ObjectAttributes { LayerIndex = tagLayer });

            JObject skipped = Export(doc, false, out ExportResult r1);
            Assert.Equal(10, r1.SkippedUntagged);
            Assert.Empty(skipped["lines"]);
            JObject all = Export(doc, true, out ExportResult r2);
            Assert.Equal(3, all["points"].Count());
            Assert.Equal(5, all["lines"].Count());
            Assert.Equal(4, all["domains"].Count());
            Assert.Contains(r2.Warnings, w => w.StartsWith("'Mesh'") && w.Contains("meshes are not supported"));
        }

        [Fact]
        public void LoadPanelTargetsAreExportedOrReportedMissing()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            RhinoObject beam = Named(doc, "Line");
            Guid gone = Guid.NewGuid();
            RhinoObject panel = Named(doc, "Panel outline");
            panel.Attributes.SetUserString("Ax_FEType", "LoadPanel");
            // Targets are separated by "; ". The second target names an object that does not
            // exist.
            panel.Attributes.SetUserString("Ax_LoadTargets", beam.Id + "; " + gone);

            JObject json = Export(doc, false, out ExportResult result);
            // The untagged beam is still exported because the load panel targets it. A warning
            // says so.
            Assert.Equal(beam.Id.ToString(), (string)json["lines"].Single()["guid"]);
            // The warning cites only the first 8 characters of the missing Id.
            Assert.Contains(result.Warnings, w => w.Contains("no longer exists (" + gone.ToString().Substring(0, 8) + ")"));
            Assert.Contains(json["warnings"], w => ((string)w).StartsWith("'Line'") && ((string)w).Contains("a load panel sends its load to it"));
        }
    }
}
