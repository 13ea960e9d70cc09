/*
 * Five Rhino commands act on the structural Ax_* attributes stored on document objects. They clear
 * those attributes from picked objects, export the model to a JSON file, re-stamp Ax_Guid values,
 * switch tag visualisation on or off, and move tagged objects onto per-kind layers. Each
 * RunCommand gathers objects from the user or the document, passes them to a helper (AttrWriter,
 * ModelExporter, TagBuilder or AxLayers) and reports counts to the command history. The only value
 * kept between runs is the export command's static Untagged choice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using AxisBridge.Attributes;
using AxisBridge.Export;
using AxisBridge.Layers;
using AxisBridge.UI;
using AxisBridge.Visualize;

namespace AxisBridge.Commands
{
    /// <summary>Matches the Grasshopper components' Clear=True: wipes every structural Ax_* attribute.</summary>
    public class AxClearCommand : Command
    {
        public override string EnglishName => "AxClear";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select objects to clear structural Ax_* attributes from");
            go.SubObjectSelect = false;
            // GetMultiple(1, 0) requires at least one pick and sets no upper limit on how many
            // objects can be picked.
            go.GetMultiple(1, 0);
            // Esc or a failed pick is passed back unchanged, so Rhino sees Cancel or Failure
            // rather than Success.
            if (go.CommandResult() != Rhino.Commands.Result.Success) return go.CommandResult();

            var list = new List<RhinoObject>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var o = go.Object(i).Object();
                // Null entries are dropped, so ClearAxAttributes receives only real objects and
                // the reported count matches what was passed.
                if (o != null) list.Add(o);
            }
            // Returns Nothing rather than Success when every pick resolved to null, since nothing
            // was cleared.
            if (list.Count == 0) return Rhino.Commands.Result.Nothing;

            AttrWriter.ClearAxAttributes(doc, list);
            RhinoApp.WriteLine($"Cleared all Ax_* structural attributes from {list.Count} object(s).");
            return Rhino.Commands.Result.Success;
        }
    }

    /// <summary>AxExport: scope option + SaveFileDialog, messages to the Command History panel.</summary>
    public class AxExportCommand : Command
    {
        /// <summary>
        /// Static, so the Skip/Include answer carries over to the next run of AxExport in the same
        /// session and preselects the last choice.
        /// </summary>
        static bool includeUntagged;

        public override string EnglishName => "AxExport";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null) return Rhino.Commands.Result.Failure;

            int selectedCount = 0;
            // The count is used only to choose the default scope and to catch OnlySelected with an
            // empty selection.
            foreach (var o in doc.Objects.GetSelectedObjects(false, false)) selectedCount++;

            // The default scope follows the current selection: with 3 objects selected the toggle
            // starts on OnlySelected, and with none it starts on All.
            bool onlySelected = selectedCount > 0;
            var toggle = new OptionToggle(onlySelected, "All", "OnlySelected");
            var untagged = new OptionToggle(includeUntagged, "Skip", "Include");

            // Enter continues with the chosen values; Esc cancels.
            using (var go = new GetOption())
            {
                go.SetCommandPrompt("AxisBridge export - press Enter to continue");
                go.AddOptionToggle("Scope", ref toggle);
                go.AddOptionToggle("Untagged", ref untagged);
                // AcceptNothing lets a bare Enter return GetResult.Nothing, which is the only
                // result the loop below treats as "continue".
                go.AcceptNothing(true);
                GetResult res;
                do
                {
                    res = go.Get();
                }
                while (res == GetResult.Option);   // Get() returns Option after each option change

                // Any result other than Nothing, such as Esc, ends the command before a file
                // dialog opens or anything is written.
                if (res != GetResult.Nothing) return Rhino.Commands.Result.Cancel;
            }

            onlySelected = toggle.CurrentValue;
            includeUntagged = untagged.CurrentValue;

            // The user can switch Scope to OnlySelected even though nothing was selected, so this
            // case is caught before the save dialog opens.
            if (onlySelected && selectedCount == 0)
            {
                RhinoApp.WriteLine("AxExport: OnlySelected chosen but nothing is selected.");
                MessageBox.Show("Nothing is selected. Select the objects to export, or choose Scope=All.",
                    "AxisBridge Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return Rhino.Commands.Result.Nothing;
            }

            // The default folder is the saved model's folder, or the Desktop when the document has
            // never been saved.
            string dir = !string.IsNullOrEmpty(doc.Path)
                ? Path.GetDirectoryName(doc.Path)
                : Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // For example, a document named "Tower.3dm" suggests "Tower_axisbridge.json".
            string name = !string.IsNullOrEmpty(doc.Name)
                ? Path.GetFileNameWithoutExtension(doc.Name) + "_axisbridge.json"
                : "model_axisbridge.json";

            string outputPath;
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "Export AxisBridge Structural JSON";
                dialog.Filter = "AxisBridge JSON (*.json)|*.json|All Files (*.*)|*.*";
                dialog.InitialDirectory = dir;
                dialog.FileName = name;
                // Cancelling the dialog ends the command with Cancel, and no file is written.
                if (dialog.ShowDialog(AttrCommandRunner.RhinoOwner()) != DialogResult.OK) return Rhino.Commands.Result.Cancel;
                outputPath = dialog.FileName;
            }

            try
            {
                // Any exception thrown here falls to the catch below, which reports it both in the
                // history and in a message box and returns Failure.
                ExportResult result = ModelExporter.Export(doc, outputPath, onlySelected, includeUntagged);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("AxisBridge Export Complete!"); sb.AppendLine();
                sb.AppendLine("Scope:             " + (onlySelected ? "Selected only" : "All objects") + (includeUntagged ? " (incl. untagged)" : ""));
                sb.AppendLine($"Points / Nodes:    {result.PointCount}");
                sb.AppendLine($"Lines / Members:   {result.LineCount}");
                sb.AppendLine($"Surfaces (faces):  {result.DomainCount}");
                // The skipped-untagged line appears only when something was actually skipped,
                // which is only possible with Untagged=Skip.
                if (result.SkippedUntagged > 0)
                    sb.AppendLine($"Untagged skipped:  {result.SkippedUntagged}  (run again with Untagged=Include to export them as plain geometry)");
                sb.AppendLine(); sb.AppendLine("Output: " + outputPath);
                if (result.Warnings.Count > 0)
                {
                    sb.AppendLine(); sb.AppendLine($"Warnings ({result.Warnings.Count}):");
                    // Each warning goes both into the summary text and onto its own history line,
                    // so warnings stay visible after the box is closed.
                    foreach (string w in result.Warnings) { sb.AppendLine("  • " + w); RhinoApp.WriteLine("AxisBridge Warning: " + w); }
                }

                RhinoApp.WriteLine(sb.ToString());
                MessageBox.Show(sb.ToString(), "AxisBridge Export", MessageBoxButtons.OK,
                    result.Warnings.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                return Rhino.Commands.Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("AxisBridge Export Failed: " + ex.Message);
                MessageBox.Show("Export failed: " + ex.Message, "AxisBridge Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return Rhino.Commands.Result.Failure;
            }
        }
    }

    /// <summary>Re-stamps Ax_Guid strings on every eligible object and reports how many had a stale or duplicated id.</summary>
    public class AxUpdateGuidCommand : Command
    {
        public override string EnglishName => "AxUpdateGuid";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null) return Rhino.Commands.Result.Failure;

            var eligible = new List<RhinoObject>();
            // Locked objects included - a structure is routinely locked as a unit.
            // Only hidden/template/tag-tree objects are skipped.
            var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true };
            foreach (var o in doc.Objects.FindByFilter(settings))
            {
                // Objects that AxLayers reports as on the tag tree never enter the list, so they
                // are never re-stamped.
                if (o == null || AxLayers.IsOnTagTree(doc, o)) continue;
                eligible.Add(o);
            }

            // RestampGuids returns two counts through out parameters: all objects re-stamped, and
            // the subset whose existing id had to be renewed.
            AttrWriter.RestampGuids(doc, eligible, out int restamped, out int renewals);
            RhinoApp.WriteLine($"AxUpdateGuid: re-stamped Ax_Guid on {restamped} object(s) ({renewals} had a stale/duplicated id).");
            return Rhino.Commands.Result.Success;
        }
    }

    /// <summary>Scatters type/designation/load tags across the model so geometry can be filtered by toggling tag sub-layers.</summary>
    public class AxVisualizeCommand : Command
    {
        public override string EnglishName => "AxVisualize";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null) return Rhino.Commands.Result.Failure;

            // The command works as a toggle: if TagBuilder reports tags are on, this run removes
            // them and builds nothing.
            if (TagBuilder.IsOn(doc))
            {
                int removed = TagBuilder.Clear(doc);
                RhinoApp.WriteLine($"AxVisualize OFF: removed {removed} tag(s) and the AxTag layers.");
                return Rhino.Commands.Result.Success;
            }

            // Build returns the number of tags made and passes the number of categories out
            // through groups.
            int made = TagBuilder.Build(doc, out int groups);
            if (made == 0)
            {
                // Clear is called even though no tags were made, tidying whatever Build left
                // before the command reports Nothing.
                TagBuilder.Clear(doc);
                RhinoApp.WriteLine("AxVisualize: no Ax_* attributes found to tag.");
                return Rhino.Commands.Result.Nothing;
            }

            RhinoApp.WriteLine($"AxVisualize ON: {made} tag(s) across {groups} categor(ies). Toggle child layers to filter.");
            return Rhino.Commands.Result.Success;
        }
    }

    /// <summary>AxLayerTidyUp: moves structural objects onto per-type AxisBridge layers.</summary>
    public class AxLayerTidyUpCommand : Command
    {
        public override string EnglishName => "AxLayerTidyUp";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (doc == null) return Rhino.Commands.Result.Failure;

            // A SortedDictionary makes the per-layer summary print in sorted layer-path order
            // rather than in the order objects were visited.
            var counts = new SortedDictionary<string, int>();
            int moved = 0;

            // Locked objects included - RELATED locking is how a structure stays grouped, so a locked member would otherwise be silently skipped
            // while the rest of its group moved, leaving it stranded on the wrong layer. Hidden/template/tag-tree objects are skipped.
            var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true };
            foreach (var obj in doc.Objects.FindByFilter(settings))
            {
                if (obj == null || obj.Geometry == null || AxLayers.IsOnTagTree(doc, obj)) continue;
                var attrs = AttrReader.GetAxAttributes(obj);
                // Objects without any Ax_* attribute stay on their current layer and are not
                // counted.
                if (attrs.Count == 0) continue;

                string layerPath = TargetLayer(obj, attrs);
                int idx = AxLayers.EnsureLayer(doc, layerPath);
                // A negative index means the target layer could not be obtained, so the object is
                // left where it is.
                if (idx < 0) continue;

                // Objects already on their target layer are not modified or counted, so running
                // the command a second time reports 0 moved.
                if (obj.Attributes.LayerIndex != idx)
                {
                    // The attributes are duplicated and only LayerIndex is changed, then committed
                    // through ModifyAttributes. Other attribute values are carried over on the
                    // copy.
                    var newAttrs = obj.Attributes.Duplicate();
                    newAttrs.LayerIndex = idx;
                    if (doc.Objects.ModifyAttributes(obj, newAttrs, quiet: true))
                    {
                        moved++;
                        // Only moves that ModifyAttributes confirmed are counted; a failed move
                        // leaves both totals unchanged.
                        counts[layerPath] = counts.TryGetValue(layerPath, out int c) ? c + 1 : 1;
                    }
                }
            }

            // The views are redrawn once after all moves rather than once per object.
            doc.Views.Redraw();
            RhinoApp.WriteLine($"AxLayerTidyUp: moved {moved} object(s).");
            foreach (var kv in counts) RhinoApp.WriteLine($"  {kv.Key}  ->  {kv.Value}");
            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// Builds a three-level path from the classified kind. For example, if LineTypeName
        /// returned "Beam", a line maps to "AxLayer::AxLine::Beam". Domains split into AxLoadPanel
        /// or AxDomain by IsLoadPanel, and any other kind goes to the two-level "AxLayer::Other".
        /// </summary>
        static string TargetLayer(RhinoObject obj, Dictionary<string, string> attrs)
        {
            const string SEP = "::";
            switch (AxClassify.KindOf(obj, attrs))
            {
                case AxGeomKind.Point:
                    return "AxLayer" + SEP + "AxPoint" + SEP + AxClassify.PointTypeName(attrs);
                case AxGeomKind.Domain:
                    return "AxLayer" + SEP + (AxClassify.IsLoadPanel(attrs) ? "AxLoadPanel" : "AxDomain") + SEP + AxClassify.DomainTypeName(attrs);
                case AxGeomKind.Line:
                    return "AxLayer" + SEP + "AxLine" + SEP + AxClassify.LineTypeName(attrs);
                default:
                    return "AxLayer" + SEP + "Other";
            }
        }
    }
}
