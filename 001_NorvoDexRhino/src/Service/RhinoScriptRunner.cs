/*
 * Runs a Rhino command script against the given document through its runtime serial number and
 * logs each failed run to Rhino.
 */
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;

namespace NorvoDex.Rhino.Service;

public sealed class RhinoScriptRunner:IRhinoScriptRunner
{
    public bool RunScript(RhinoDoc doc, string scriptCommand, bool echo = false)
    {
        // A blank command returns false without running anything or logging.
        if (string.IsNullOrWhiteSpace(scriptCommand)) return false;
        var result = RhinoApp.RunScript(doc.RuntimeSerialNumber, scriptCommand, echo);

        if (!result)
        {
            Logger.Error("Running script command: "+scriptCommand+" failed", showInRhino: true);
        }

        return result;
    }
}
