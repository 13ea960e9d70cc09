using System;
using System.Linq;
using System.Windows.Forms;
using AxisBridge.Library;
using AxisBridge.Commands;
using AxisBridge.UI;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Xunit;

namespace AxisBridge.Tests
{
    public class AttributeJobTests
    {
        static RhinoObject Named(RhinoDoc doc, string name) => doc.Objects.First(o => o.Attributes.Name == name);

        [Fact]
        public void AxPointWritesSupportAndNodalLoadOnEveryPickedPoint()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            // The input string answers the command prompts in order, and the callback runs for
            // every form shown, so each test ignores forms of other types.
            Result r = Host.Run(new AxPointCommand(), doc, "1 2\n", out string output, f =>
            {
                if (!(f is PointAttrForm form)) return;
                Host.Get<SupportField>(form, "support").SetValue("pinned");
                Host.Find<TabControl>(form, t => true).SelectedIndex = 1;
                Host.Click(Host.Find<LoadGrid>(form, g => true), "+ Add");
                Host.Click(form, "Apply");
            });
            Assert.Equal(Result.Success, r);
            Assert.Contains("AxisBridge: updated 2 point(s)", output);
            RhinoObject a = Named(doc, "Point A");
            Assert.Equal("pinned", a.Attributes.GetUserString("Ax_Support"));
            // The row added by "+ Add" takes the defaults: load case Dead and six components, here
            // Fz = -10.
            Assert.Equal("LC=Dead; F=0,0,-10,0,0,0", a.Attributes.GetUserString("Ax_NodalLoad"));
            // Ax_Guid holds the object's own Id.
            Assert.Equal(a.Id.ToString(), a.Attributes.GetUserString("Ax_Guid"));

            // Picking point 3 and applying with no edit must give Nothing, not Success.
            Result untouched = Host.Run(new AxPointCommand(), doc, "3\n", out string nothing, f => Host.Click(f, "Apply"));
            Assert.Equal(Result.Nothing, untouched);
            Assert.Contains("Nothing was changed.", nothing);
        }
    
        [Fact]
        public void AxLineTypeSwapsDefaultsDropsUnusedKeysAndAddsNewNamesToTheLibrary()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            RhinoObject line = Named(doc, "Line");
            line.Attributes.SetUserString("Ax_Release", "pin");
            Result r = Host.Run(new AxLineCommand(), doc, "4\n", out string output, f =>
            {
                if (!(f is LineAttrForm form)) return;
                Host.Get<ComboField>(form, "type").Assign("Truss");
                Host.Get<ComboField>(form, "material").Assign("S460");
                Host.Click(form, "Apply");
            });
            Assert.Equal(Result.Success, r);
            Assert.Equal("Truss", line.Attributes.GetUserString("Ax_Type"));
            Assert.Equal("S460", line.Attributes.GetUserString("Ax_Material"));
            // No section was chosen, so this is the default that came with the Truss type.
            Assert.Equal("CHS168.3x8", line.Attributes.GetUserString("Ax_Section"));
            Assert.Null(line.Attributes.GetUserString("Ax_Release"));
            AxLibrary lib = AxLibrary.Load(doc);
            Assert.Contains("S460", lib.MaterialNames());
            Assert.Contains("CHS168.3x8", lib.SectionNames());
        }

        [Fact]
        public void AxDomainRefusesAnOpenCurveAndPreviewsTheOneWaySpan()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            // "7" is refused because it is an open curve. The prompt then stays open, and "9"
            // picks the slab.
            Result r = Host.Run(new AxDomainCommand(), doc, "7\n9\n", out string output, f =>
            {
                if (!(f is DomainAttrForm form)) return;
                Host.Get<ComboField>(form, "feType").Assign("OneWayLoadPanel");
                Host.Get<SpanField>(form, "spanDir").Assign("x");
                Host.Click(form, "Apply");
            });
            Assert.Equal(Result.Success, r);
            Assert.Contains("'7' is not in the list.", output);
            // The span preview is drawn along x through the slab, from X 9200 to X 12800.
            Assert.Contains("[viewport] arrow 9200,6000,0 -> 12800,6000,0", output);
            RhinoObject slab = Named(doc, "Slab");
            Assert.Equal("OneWayLoadPanel", slab.Attributes.GetUserString("Ax_FEType"));
            Assert.Equal("x", slab.Attributes.GetUserString("Ax_SpanDirection"));
            // A one-way load panel gets no thickness key.
            Assert.Null(slab.Attributes.GetUserString("Ax_Thickness"));
        }

        [Fact]
        public void AxEdgeHingeAddsALineOnTheSharedEdgeReleasingThePickedFace()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            // "10:e1" picks edge e1 of object 10, then "10:f0" picks face f0 as the released side.
            Result r = Host.Run(new AxEdgeHingeCommand(), doc, "10:e1\n10:f0\n", out string output, f =>
            {
                if (f is EdgeHingeForm) Host.Click(f, "Create");
            });
            Assert.Equal(Result.Success, r);
            Assert.Contains("created 1 edge hinge line(s); released domains: 1 picked domain(s)", output);
            RhinoObject hinge = doc.Objects.Last();
            Assert.True(hinge.IsSelected);
            Assert.Equal("AxLayer::AxLine::EdgeHinge", doc.Layers[hinge.Attributes.LayerIndex].FullPath);
            Assert.Equal("EdgeHinge", hinge.Attributes.GetUserString("Ax_Type"));
            // Every component is 1e10 except the fourth, which is 0 and so released.
            Assert.Equal("1e10,1e10,1e10,0,1e10,1e10", hinge.Attributes.GetUserString("Ax_Stiffness"));
            // A face is named as the object's Id plus "_f" and the face index.
            Assert.Equal(Named(doc, "Split slab").Id + "_f0", hinge.Attributes.GetUserString("Ax_HingeDomains"));
            Assert.Equal(4000, ((Rhino.Geometry.Curve)hinge.Geometry).PointAtEnd.X);
        }

        [Fact]
        public void AxLibrarySavesTheEditedCatalogsInTheDocument()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            Result r = Host.Run(new AxLibraryCommand(), doc, "", out string output, f =>
            {
                if (!(f is LibraryForm form)) return;
                // The sample library has two load cases, so Snow lands at index 2.
                Host.Get<DataGridView>(form, "gridLc").Rows.Add("Snow", "Drift");
                // With a blank name, a Rectangle of 200 by 400 is named "200x400" and becomes the
                // fourth section.
                Host.Get<DataGridView>(form, "gridSec").Rows.Add("", "Rectangle", "200", "400", "", "");
                Host.Click(form, "OK");
            });
            Assert.Equal(Result.Success, r);
            Assert.Contains("AxisBridge library saved: 3 material(s), 4 section(s), 3 load case(s).", output);
            AxLibrary lib = AxLibrary.Load(doc);
            Assert.Equal("Snow", lib.LoadCases[2].Name);
            Assert.Equal("200x400", lib.Sections[3].Name);
        }

        [Fact]
        public void FormsRefuseABadThicknessOrStiffnessAndStayOpenForTheCorrection()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            int refused = 0;
            bool custom = false;
            Action<Form> drive = f =>
            {
                string bad = "-5", good = "220", button = "Apply";
                TextBox box;
                if (f is DomainAttrForm) box = Host.Get<TextField>(f, "thickness").Box;
                else if (f is LineAttrForm line)
                {
                    Host.Get<ComboField>(line, "type").Assign("Spring");
                    box = Host.Get<TextField>(line, "stiffness").Box;
                    bad = "1,2,3";
                    good = "1,2,3,0,0,0";
                }
                else if (f is EdgeHingeForm hinge)
                {
                    // The test runs twice: first with the semi-rigid value, then with a custom
                    // stiffness string.
                    Host.Get<RadioButton>(hinge, custom ? "rCustom" : "rSemi").Checked = true;
                    box = Host.Get<TextBox>(hinge, custom ? "custom" : "semi");
                    bad = custom ? "1e10,1e10,1e10,x,1e10,1e10" : "abc";
                    good = custom ? "1e10,1e10,1e10,0,0,1e10" : "5000";
                    button = "Create";
                }
                else
                {
                    // Any other form is the warning for the refused value. It is counted and
                    // closed.
                    refused++;   // the warning
                    f.Close();
                    return;
                }
                box.Text = bad;
                Host.Click(f, button);   // refused: once the loop is idle, the same dialog takes the corrected value
                EventHandler correct = null;
                correct = (s, e) =>
                {
                    // This unsubscribes first, so the correction runs once.
                    Application.Idle -= correct;
                    // The dialog may already be closed by the time the loop goes idle.
                    if (f.IsDisposed) return;
                    box.Text = good;
                    Host.Click(f, button);
                };
                Application.Idle += correct;
            };
            Assert.Equal(Result.Success, Host.Run(new AxDomainCommand(), doc, "9\n", out _, drive));
            Assert.Equal(Result.Success, Host.Run(new AxLineCommand(), doc, "4\n", out _, drive));
            // The blank second line picks no face.
            Assert.Equal(Result.Success, Host.Run(new AxEdgeHingeCommand(), doc, "10:e1\n\n", out _, drive));
            // One warning for each of the three forms.
            Assert.Equal(3, refused);
            Assert.Equal("220", Named(doc, "Slab").Attributes.GetUserString("Ax_Thickness"));
            Assert.Equal("1,2,3,0,0,0", Named(doc, "Line").Attributes.GetUserString("Ax_Stiffness"));
            // The semi-rigid value fills the fourth component, and the rest stay at 1e10.
            Assert.Equal("1e10,1e10,1e10,5000,1e10,1e10", doc.Objects.Last().Attributes.GetUserString("Ax_Stiffness"));
            custom = true;   // six pieces, one of them no number
            Assert.Equal(Result.Success, Host.Run(new AxEdgeHingeCommand(), doc, "10:e1\n\n", out _, drive));
            Assert.Equal(4, refused);
            Assert.Equal("1e10,1e10,1e10,0,0,1e10", doc.Objects.Last().Attributes.GetUserString("Ax_Stiffness"));
        }

        [Fact]
        public void AViewportPickReopensTheFormWithThePickedDirection()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
            string shown = null;
            // The two answers are the start and end of the picked direction. Going from 0,0,0 to
            // 0,10,0 gives the unit vector 0,1,0.
            Result r = Host.Run(new AxDomainCommand(), doc, "9\n0,0,0\n0,10,0\n", out string output, f =>
            {
                if (!(f is DomainAttrForm form)) return;
                var span = Host.Get<SpanField>(form, "spanDir");
                // On the first showing, the pick button closes the form. The form reopens after
                // the viewport pick, and that second pass records the value.
                if (shown == null)
                {
                    shown = "";
                    Host.Get<ComboField>(form, "feType").Assign("OneWayLoadPanel");
                    Host.Find<TabControl>(form, t => true).SelectedIndex = 0;
                    Host.Click(span.Control, "Pick in viewport...");
                    return;
                }
                shown = span.Value;
                Host.Click(form, "Apply");
            });
            Assert.Equal(Result.Success, r);
            Assert.Contains("Span direction - end point (x,y,z): ", output);
            Assert.Equal("0,1,0", shown);
            Assert.Equal("0,1,0", Named(doc, "Slab").Attributes.GetUserString("Ax_SpanDirection"));
        }

        [Fact]
        public void LibraryDropsBlanksAndDuplicatesAndReadsBxHAsARectangle()
        {
            var lib = new AxLibrary();
            lib.Materials.Add(new LibMaterial { Name = "S355" });
            // Names are trimmed and compared without case, so this is a duplicate of S355. The
            // blank one after it is dropped.
            lib.Materials.Add(new LibMaterial { Name = " s355 " });
            lib.Materials.Add(new LibMaterial { Name = "  " });
            Assert.True(lib.EnsureSection("200 x 400"));
            // EnsureSection returns false when the name is already present.
            Assert.False(lib.EnsureSection("200 x 400"));
            Assert.True(lib.EnsureSection("HEB300"));
            RhinoDoc doc = new RhinoDoc();
            lib.Save(doc);
            AxLibrary back = AxLibrary.Load(doc);
            Assert.Equal(new[] { "S355" }, back.MaterialNames());
            Assert.Equal(LibSection.Rectangle, back.Sections[0].Shape);
            // "200 x 400" is read as breadth by height, so H is 400.
            Assert.Equal(400, back.Sections[0].H);
            Assert.Equal(LibSection.Catalog, back.Sections[1].Shape);
        }
    }
}
