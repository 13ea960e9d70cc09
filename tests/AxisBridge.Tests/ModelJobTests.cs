/*
 * Runs each model command through `Host.Run` against a freshly built sample model, then checks the
 * returned `Result`, the console text and the changes left in the document. Dialogs are answered
 * by `Accept`, which presses each form's default button. Prompt answers are passed as
 * newline-separated input. The counts asserted depend on the tags already present in
 * `SampleModel`, plus whatever each test adds first.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AxisBridge.Commands;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Xunit;

namespace AxisBridge.Tests
{
    public class ModelJobTests
    {
        /// <summary>
        /// `First` throws when no object carries that name, so a renamed sample object fails the
        /// test here.
        /// </summary>
        static RhinoObject Named(RhinoDoc doc, string name) => doc.Objects.First(o => o.Attributes.Name == name);

        /// <summary>Presses the default button of the save dialog and of the message box.</summary>
        static void Accept(Form f)
        {
            // Forms without a default button are closed instead, so a run never waits on an
            // unanswered dialog.
            if (f.AcceptButton is Button b) b.PerformClick();
            else f.Close();
        }

        [Fact]
        public void AxExportWritesTheTaggedModelWhereTheSaveDialogSays()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            // A unique temporary folder keeps repeated or concurrent runs from reading each
            // other's export.
            string dir = Path.Combine(Path.GetTempPath(), "axexport-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The document path decides where the save dialog starts; the export is expected next
            // to it as `tower_axisbridge.json`, the model name plus the `_axisbridge` suffix.
            doc.Path = Path.Combine(dir, "tower.3dm");
            doc.Name = "tower.3dm";
            // The single empty line accepts the options prompt as it stands, and `Accept` confirms
            // the save dialog and the message box that follows.
            Result r = Host.Run(new AxExportCommand(), doc, "\n", out string output, Accept);
            Assert.Equal(Result.Success, r);
            string file = Path.Combine(dir, "tower_axisbridge.json");
            JObject json = JObject.Parse(File.ReadAllText(file));
            Assert.Equal(2, (int)json["schema"]);
            Assert.Equal("Millimeters", (string)json["source"]["unitSystem"]);
            Assert.Equal("fixed", (string)json["points"].Single()["attrs"]["Ax_Support"]);
            // Ten objects in the sample model carry no Ax_* tag and are counted but not written.
            Assert.Contains("Untagged skipped:  10", output);
        }
    
        [Fact]
        public void AxExportOptionsCancelOrRefuseAnEmptySelection()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            // Answering Esc at the options prompt ends the command with `Cancel` before anything
            // is written.
            Assert.Equal(Result.Cancel, Host.Run(new AxExportCommand(), doc, "Esc\n", out _, Accept));
            // The `Scope` answer switches to exporting only selected objects, and the empty line
            // confirms it. The model has no selection, so the command returns `Nothing`.
            Result r = Host.Run(new AxExportCommand(), doc, "Scope\n\n", out string output, Accept);
            Assert.Equal(Result.Nothing, r);
            Assert.Contains("OnlySelected chosen but nothing is selected", output);
        }

        [Fact]
        public void AxVisualizeTagsTheModelThenRemovesTheTags()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            RhinoObject beam = Named(doc, "Line");
            beam.Attributes.SetUserString("Ax_Section", "IPE300");
            beam.Attributes.SetUserString("Ax_Release", "pin");
            beam.Attributes.SetUserString("Ax_DistLoad", "LC=Live; sys=Global; from=ratio:0; q1=0,0,-5,0,0,0");
            Named(doc, "Slab").Attributes.SetUserString("Ax_FEType", "OneWayLoadPanel");

            Assert.Equal(Result.Success, Host.Run(new AxVisualizeCommand(), doc, "", out string on));
            // The three strings on the beam and one on the slab join those already in the sample
            // model, giving seven tags in six categories.
            Assert.Contains("AxVisualize ON: 7 tag(s) across 6 categor(ies)", on);
            string[] dots = doc.Objects.Select(o => o.Geometry).OfType<Rhino.Geometry.TextDot>().Select(d => d.Text).ToArray();
            Assert.Contains("S pin", dots);
            Assert.Contains("Live: qz=-5", dots);
            // The tags are drawn on sublayers beneath `AxTag`; the one-way panel's span direction
            // has its own sublayer.
            Assert.True(doc.Layers.FindByFullPath("AxTag::SpanDirection", -1) >= 0);

            // A second run toggles visualisation off, removes the same seven tags and deletes the
            // `AxTag` layer tree.
            Assert.Equal(Result.Success, Host.Run(new AxVisualizeCommand(), doc, "", out string off));
            Assert.Contains("AxVisualize OFF: removed 7 tag(s)", off);
            Assert.Equal(-1, doc.Layers.FindByFullPath("AxTag", -1));
        }

        [Fact]
        public void AxVisualizeOnAnUntaggedModelLeavesNoTagLayer()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            // With its support and id strings removed, this point is expected to leave the model
            // with no Ax_* attributes, so no tag layer may be created.
            Named(doc, "Point C (copy)").Attributes.DeleteUserString("Ax_Support");
            Named(doc, "Point C (copy)").Attributes.DeleteUserString("Ax_Guid");
            Assert.Equal(Result.Nothing, Host.Run(new AxVisualizeCommand(), doc, "", out string output));
            Assert.Contains("no Ax_* attributes found", output);
            Assert.Equal(-1, doc.Layers.FindByFullPath("AxTag", -1));
        }

        [Fact]
        public void AxLayerTidyUpMovesTaggedObjectsToTheirTypeLayers()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            Named(doc, "Line").Attributes.SetUserString("Ax_Type", "truss");
            Named(doc, "Panel outline").Attributes.SetUserString("Ax_FEType", "LoadPanel");
            Assert.Equal(Result.Success, Host.Run(new AxLayerTidyUpCommand(), doc, "", out string output));
            // Three objects move: the truss line, the load-panel outline and the support point
            // already tagged in the sample model.
            Assert.Contains("moved 3 object(s)", output);
            Assert.Contains("AxLayer::AxLine::Truss  ->  1", output);
            Assert.Contains("AxLayer::AxLoadPanel::LoadPanel  ->  1", output);
            RhinoObject c = Named(doc, "Point C (copy)");
            // The support point's layer is chosen from its `Ax_Support` tag, which places it under
            // `AxLayer::AxPoint::Support`.
            Assert.Equal("AxLayer::AxPoint::Support", doc.Layers[c.Attributes.LayerIndex].FullPath);
        }

        [Fact]
        public void AxUpdateGuidRestampsTheIdLeftByACopy()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            // The copied point still carries the `Ax_Guid` of the object it was copied from, so it
            // is the only one re-stamped.
            Assert.Equal(Result.Success, Host.Run(new AxUpdateGuidCommand(), doc, "", out string output));
            Assert.Contains("re-stamped Ax_Guid on 1 object(s) (1 had a stale/duplicated id)", output);
            RhinoObject c = Named(doc, "Point C (copy)");
            Assert.Equal(c.Id.ToString(), c.Attributes.GetUserString("Ax_Guid"));
        }

        [Fact]
        public void AxClearRemovesOnlyTheAxStrings()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            RhinoObject c = Named(doc, "Point C (copy)");
            c.Attributes.SetUserString("Note", "keep");
            // Answering `3` picks the clear-everything option; only the one tagged object is
            // affected.
            Assert.Equal(Result.Success, Host.Run(new AxClearCommand(), doc, "3\n", out string output));
            Assert.Contains("Cleared all Ax_* structural attributes from 1 object(s).", output);
            // Both `Ax_Support` and `Ax_Guid` are removed, while the non-Ax string survives.
            Assert.Equal(new[] { "Note" }, c.Attributes.GetUserStrings().AllKeys);
        }
    }
}
