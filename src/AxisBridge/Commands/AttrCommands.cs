/*
 * Implements the Rhino commands that select geometry, edit its Ax attributes in a modal form and
 * write them back to the objects. AxPoint, AxLine and AxDomain share AttrCommandRunner.Run, which
 * selects objects, builds a SelectionState, loads the library, shows the form (re-showing it after
 * each in-form pick), saves the library if the form changed it, finds the objects again by id and
 * applies the edit with AttrWriter. AxEdgeHinge instead copies picked edges into new curves on a
 * fixed layer and stamps hinge attributes on them. AxLibrary only edits and saves the library.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using AxisBridge.Attributes;
using AxisBridge.Layers;
using AxisBridge.Library;
using AxisBridge.UI;

namespace AxisBridge.Commands
{
    /// <summary>AxPoint / AxLine / AxDomain - one batch form per selection.</summary>
    internal static class AttrCommandRunner
    {
        /// <summary>
        /// The filters decide what can be picked, scalarKeys and familyKeys decide which attributes
        /// SelectionState gathers from the selection, kind tells AttrWriter how to apply the edit,
        /// and noun is used only in the summary message.
        /// </summary>
        public static Result Run(RhinoDoc doc, string prompt, ObjectType filter,
            GetObjectGeometryFilter customFilter, AxGeomKind kind,
            string[] scalarKeys, string[] familyKeys,
            Func<SelectionState, AxLibrary, RhinoDoc, AttrFormBase> makeForm, string noun)
        {
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = filter;
            if (customFilter != null) go.SetCustomGeometryFilter(customFilter);
            go.SubObjectSelect = false;
            // With GroupSelect on, clicking one member of a group selects the whole group.
            go.GroupSelect = true;
            // A minimum of 1 and a maximum of 0 ask for at least one object with no upper limit.
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success) return go.CommandResult();

            var objects = new List<RhinoObject>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                RhinoObject o = go.Object(i).Object();
                if (o != null) objects.Add(o);
            }
            // The result is Nothing when every ObjRef resolved to null.
            if (objects.Count == 0) return Result.Nothing;

            SelectionState state = SelectionState.From(objects, scalarKeys, familyKeys);
            AxLibrary library = AxLibrary.Load(doc);

            using (AttrFormBase form = makeForm(state, library, doc))
            {
                form.Objects = objects;
                // The form is shown modally and may close several times for picks before it
                // returns a final result.
                DialogResult dr = ShowWithPicks(form, doc);
                if (dr != DialogResult.OK || form.Result == null) return Result.Cancel;
                // The library is saved before the empty-edit check, so library changes persist
                // even when no attribute was edited.
                if (form.LibraryChanged) form.Library.Save(doc);

                if (form.Result.IsEmpty)
                {
                    RhinoApp.WriteLine("Nothing was changed.");
                    return Result.Nothing;
                }

                // look the objects up again; they may have changed while the form was open
                var resolved = new List<RhinoObject>();
                foreach (RhinoObject o in objects)
                {
                    // Objects deleted while the form was open are dropped here, so the reported
                    // count can be lower than the selection size.
                    RhinoObject fresh = doc.Objects.FindId(o.Id);
                    if (fresh != null) resolved.Add(fresh);
                }

                // The count written out is whatever AttrWriter reports, not resolved.Count.
                int changed = AttrWriter.ApplyEdit(doc, resolved, form.Result, kind);
                RhinoApp.WriteLine(string.Format("AxisBridge: updated {0} {1} ({2} attribute(s), {3} load list(s) changed).",
                    changed, noun, form.Result.Scalars.Count, form.Result.Families.Count));
            }
            return Result.Success;
        }

        private static DialogResult ShowWithPicks(AttrFormBase form, RhinoDoc doc)
        {
            for (;;)
            {
                DialogResult dr = form.ShowDialog(RhinoOwner());
                // The loop ends on any result other than Retry, and also on a Retry that left no
                // pending pick.
                if (dr != DialogResult.Retry || form.PendingPick == null) return dr;
                Action<RhinoDoc> act = form.PendingPick;
                // The action is cleared before it runs so that a failing action is not run again
                // on the next Retry.
                form.PendingPick = null;
                // The action runs while the dialog is closed, then the same form instance is shown
                // again; an exception only prints a message and the loop continues.
                try { act(doc); }
                catch (Exception ex) { RhinoApp.WriteLine("AxisBridge: picking failed - " + ex.Message); }
            }
        }

        public static IWin32Window RhinoOwner()
        {
            IntPtr h = RhinoApp.MainWindowHandle();
            // A zero main window handle gives a null owner.
            return h == IntPtr.Zero ? null : new Owner(h);
        }

        /// <summary>
        /// Wraps a raw window handle so that WinForms can use it as a dialog owner.
        /// </summary>
        private class Owner : IWin32Window
        {
            public Owner(IntPtr h) { Handle = h; }
            public IntPtr Handle { get; private set; }
        }
    }

    public class AxLibraryCommand : Command
    {
        public override string EnglishName { get { return "AxLibrary"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            AxLibrary lib = AxLibrary.Load(doc);
            // The library form opens on its materials tab and works on the loaded library.
            using (var form = new LibraryForm(lib, LibraryForm.TabMaterials))
            {
                if (form.ShowDialog(AttrCommandRunner.RhinoOwner()) != DialogResult.OK
                    || form.Result == null) return Result.Cancel;
                // Nothing is written when the dialog is cancelled or gives no result.
                form.Result.Save(doc);
                RhinoApp.WriteLine("AxisBridge library saved: {0} material(s), {1} section(s), {2} load case(s).",
                    form.Result.Materials.Count, form.Result.Sections.Count, form.Result.LoadCases.Count);
            }
            return Result.Success;
        }
    }

    public class AxPointCommand : Command
    {
        public override string EnglishName { get { return "AxPoint"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return AttrCommandRunner.Run(doc, "Select points for support / nodal load attributes",
                ObjectType.Point, null, AxGeomKind.Point, PointAttrForm.ScalarKeys, PointAttrForm.FamilyKeys,
                (state, lib, d) => new PointAttrForm(state, lib, d), "point(s)");
        }
    }

    public class AxLineCommand : Command
    {
        public override string EnglishName { get { return "AxLine"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return AttrCommandRunner.Run(doc, "Select curves for structural member attributes",
                ObjectType.Curve, null, AxGeomKind.Line, LineAttrForm.ScalarKeys, LineAttrForm.FamilyKeys,
                (state, lib, d) => new LineAttrForm(state, lib, d), "curve(s)");
        }
    }

    /// <summary>
    /// AxEdgeHinge - a hinge line over one or more surface edges (or loose curves) that releases the domains along
    /// those edges. The line is an ordinary AxLine with Ax_Type = EdgeHinge; Ax_Stiffness belongs to the line,
    /// Ax_HingeDomains records what the user picked.
    /// </summary>
    public class AxEdgeHingeCommand : Command
    {
        public override string EnglishName { get { return "AxEdgeHinge"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 1. edges first - surface edges or plain curves
            var edges = new GetObject();
            edges.SetCommandPrompt("Select the edges to hinge (surface edges or curves)");
            // Both whole curve objects and brep edges as sub-objects are accepted.
            edges.GeometryFilter = ObjectType.Curve | ObjectType.EdgeFilter;
            edges.SubObjectSelect = true;
            edges.GetMultiple(1, 0);
            if (edges.CommandResult() != Result.Success) return edges.CommandResult();

            var curves = new List<Curve>();
            for (int i = 0; i < edges.ObjectCount; i++)
            {
                ObjRef oref = edges.Object(i);
                // An edge is copied as a standalone curve; for a plain curve object the curve
                // itself is duplicated. This keeps the new hinge lines independent of their source
                // geometry.
                Curve c = oref.Edge() != null ? oref.Edge().DuplicateCurve() : oref.Curve()?.DuplicateCurve();
                if (c != null) curves.Add(c);
            }
            if (curves.Count == 0) return Result.Nothing;

            // 2. which domain(s) to release along those edges (Enter = all)
            var pick = new GetObject();
            pick.SetCommandPrompt("Select the domain(s) to release along these edges - press Enter for ALL domains along them");
            pick.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion;
            pick.SubObjectSelect = true;
            // Preselection is disabled so that the edges chosen in step 1 are not taken as domain
            // picks.
            pick.EnablePreSelect(false, true);
            pick.DeselectAllBeforePostSelect = true;
            // Pressing Enter returns GetResult.Nothing, which leaves picked empty and means
            // automatic release of every domain.
            pick.AcceptNothing(true);
            GetResult gr = pick.GetMultiple(1, 0);
            if (gr == GetResult.Cancel) return Result.Cancel;

            var picked = new List<string>();
            if (gr == GetResult.Object)
            {
                for (int i = 0; i < pick.ObjectCount; i++)
                {
                    ObjRef oref = pick.Object(i);
                    string id = oref.ObjectId.ToString();
                    BrepFace face = oref.Face();
                    Brep brep = oref.Brep();
                    // For example, face 2 of a three-face brep yields "<guid>_f2", the same id
                    // form the exporter gives each face of a split object. A single-face brep
                    // keeps the bare guid.
                    if (face != null && brep != null && brep.Faces.Count > 1) id = id + "_f" + face.FaceIndex;   // split-Brep naming
                    // Picking the same face twice adds its id only once.
                    if (!picked.Contains(id)) picked.Add(id);
                }
            }
            string pickSummary = picked.Count > 0 ? (picked.Count + " picked domain(s)") : "automatic (every domain along the edges)";

            // 3. the stiffness
            string stiffness;
            using (var form = new EdgeHingeForm(curves.Count, pickSummary))
            {
                // A null Stiffness counts as a cancel, even when OK was pressed.
                if (form.ShowDialog(AttrCommandRunner.RhinoOwner()) != DialogResult.OK || form.Stiffness == null)
                    return Result.Cancel;
                stiffness = form.Stiffness;
            }

            // 4. one line per picked edge - on the AxLayer::AxLine::EdgeHinge layer
            int layer = AxLayers.EnsureLayer(doc, "AxLayer::AxLine::EdgeHinge", System.Drawing.Color.FromArgb(200, 60, 160));
            var lines = new List<RhinoObject>();
            foreach (Curve c in curves)
            {
                var att = new ObjectAttributes();
                if (layer >= 0) att.LayerIndex = layer;
                Guid gid = doc.Objects.AddCurve(c, att);
                RhinoObject made = doc.Objects.FindId(gid);
                // Curves that the document refused to add are simply left out of the hinge set.
                if (made != null) lines.Add(made);
            }

            // 5. stamp the attributes onto the new lines
            var edit = new AttrEdit();
            edit.Scalars["Ax_Type"] = "EdgeHinge";
            edit.Scalars["Ax_Stiffness"] = stiffness;
            // With no picks this stores an empty string, which records the automatic choice.
            edit.Scalars["Ax_HingeDomains"] = string.Join("; ", picked.ToArray());
            // The count returned by ApplyEdit is not used; the message reports lines.Count.
            AttrWriter.ApplyEdit(doc, lines, edit, AxGeomKind.Line);

            doc.Objects.UnselectAll();
            // The new lines are left selected so that they can be edited with AxLine straight
            // away.
            foreach (RhinoObject o in lines) o.Select(true);
            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(
                "AxEdgeHinge: created {0} edge hinge line(s); released domains: {1}. Edit them later with AxLine.",
                lines.Count, pickSummary));
            return Result.Success;
        }
    }

    public class AxDomainCommand : Command
    {
        public override string EnglishName { get { return "AxDomain"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // open curves are refused; surfaces and closed curves pass
            return AttrCommandRunner.Run(doc,
                "Select planar surfaces, polysurfaces or closed planar curves for domain / load panel attributes",
                ObjectType.Curve | ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion,
                (obj, geom, ci) => { Curve c = geom as Curve; return c == null || c.IsClosed; },
                AxGeomKind.Domain, DomainAttrForm.ScalarKeys, DomainAttrForm.FamilyKeys,
                (state, lib, d) => new DomainAttrForm(state, lib, d), "surface(s)");
        }
    }
}
