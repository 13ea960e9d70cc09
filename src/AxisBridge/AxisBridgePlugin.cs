using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace AxisBridge
{
    /// <summary>
    /// AxisBridge — a Rhino plugin that converts Rhino geometry into the
    /// JSON interchange file of an AxisVM-style pre-processor.
    /// </summary>
    public class AxisBridgePlugin : PlugIn
    {
        public static AxisBridgePlugin Instance { get; private set; }

        public AxisBridgePlugin()
        {
            // Set on construction so code outside the plugin class can reach the instance Rhino
            // creates.
            Instance = this;
        }

        /// <summary>
        /// Loading at startup prints the command list below as soon as Rhino starts.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            RhinoApp.WriteLine("AxisBridge plugin loaded successfully. Commands: AxPoint, AxLine, AxDomain, AxEdgeHinge, AxLibrary, AxExport, AxVisualize, AxLayerTidyUp, AxUpdateGuid, AxClear");
            return LoadReturnCode.Success;
        }
    }
}
