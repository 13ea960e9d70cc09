using System.Windows.Forms;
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
        static RhinoObject Named(RhinoDoc doc, string name) => System.Linq.Enumerable.First(doc.Objects, o => o.Attributes.Name == name);

        [Fact]
        public void AxPointWritesSupportAndNodalLoadOnEveryPickedPoint()
        {
            RhinoDoc doc = AxisBridgeHost.Program.SampleModel();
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
            Assert.Equal("LC=Dead; F=0,0,-10,0,0,0", a.Attributes.GetUserString("Ax_NodalLoad"));
            Assert.Equal(a.Id.ToString(), a.Attributes.GetUserString("Ax_Guid"));
        }
    }
}
