// Stand-in for Rhino (RhinoCommon), which cannot run here: plug-ins and commands, written from how AxisBridge
// and the example host use them. Not McNeel's code.
namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>What the host calls when it loads the plug-in.</summary>
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        /// <summary>
        /// This stub always passes Interactive; Rhino also passes Scripted for scripted runs.
        /// </summary>
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>What the host calls when the user types the command's name.</summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}
