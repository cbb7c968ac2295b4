using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Runs Rhino command scripts against a document.
/// </summary>
public interface IRhinoScriptRunner
{
    /// <summary>
    /// Echo defaults to false; the bool result reports the script outcome.
    /// </summary>
    bool RunScript(RhinoDoc doc, string scriptCommand, bool echo = false);
}
