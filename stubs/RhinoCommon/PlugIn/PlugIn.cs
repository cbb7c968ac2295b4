// Stand-in for RhinoCommon (Rhino can't be had here): the plug-in base class that Rhino creates
// and loads, with only the members the NorvoDex plug-in uses.
namespace Rhino.PlugIns
{
    public enum PlugInLoadTime
    {
        AtStartup
    }

    public enum LoadReturnCode
    {
        Success,
        ErrorShowDialog
    }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown()
        {
        }
    }
}
