/*
 * Thin pass-throughs to CommandUtils that expose block selection by user-text keys and a yes/no
 * toggle prompt through a service interface. The two selection overloads differ only in whether
 * they also report that the objects were preselected before the command ran.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Service;

public sealed class SelectionService : ISelectionService
{
    public Result GetBlocksWithAnyUserTextKey(
        RhinoDoc doc,
        IReadOnlyCollection<string> keys,
        SearchScope scope,
        out List<ObjRef> matches,
        string prompt = "Please select Cargo")
        => CommandUtils.GetBlocksWithAnyUserTextKey(doc, keys, scope, out matches, prompt);

    public Result GetBlocksWithAnyUserTextKey(
        RhinoDoc doc,
        IReadOnlyCollection<string> keys,
        SearchScope scope,
        out List<ObjRef> matches,
        out bool isPreSelected,
        string prompt = "Please select Cargo.")
        => CommandUtils.GetBlocksWithAnyUserTextKey(doc, keys, scope, out matches, out isPreSelected, prompt);

    /// <summary>
    /// The prompt and initial value are forwarded, and the two trailing arguments are fixed to true
    /// and false on every call.
    /// </summary>
    public bool AskToggle(string prompt, bool initialValue) =>
        CommandUtils.AskToggle(prompt, initialValue, true, false);
}
