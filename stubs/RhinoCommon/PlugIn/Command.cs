// Stand-in for RhinoCommon (Rhino can't be had here): the command base class; Rhino creates every
// subclass in a plug-in assembly and runs one when its English name is typed.
namespace Rhino.Commands
{
    public enum RunMode
    {
        Interactive,
        Scripted
    }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
}
