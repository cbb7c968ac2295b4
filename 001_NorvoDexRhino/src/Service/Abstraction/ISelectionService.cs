/*
 * Declares user prompts: a yes/no toggle with an initial value, and block selection filtered by
 * any of several user text keys within a search scope.
 */
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ISelectionService
{
    bool AskToggle(string prompt, bool initialValue);
    Result GetBlocksWithAnyUserTextKey(RhinoDoc doc, IReadOnlyCollection<string> keys, SearchScope scope, out List<ObjRef> matches, string prompt = "Please select Cargo");
    /// <summary>
    /// Runs the same search as the overload above and adds an out flag, isPreSelected.
    /// </summary>
    Result GetBlocksWithAnyUserTextKey(RhinoDoc doc, IReadOnlyCollection<string> keys, SearchScope scope, out List<ObjRef> matches, out bool isPreSelected, string prompt = "Please select Cargo.");
}
