/*
 * Command-line helpers for Rhino commands. GetBlocksWithAnyUserTextKey first looks at the block
 * instances already selected that carry any of the given keys. If none qualify, it prompts for new
 * picks and filters them with the same test. Only SearchScope.Both and InstanceOnly can match
 * anything. AskToggle shows an ON/OFF option and maps the user's final choice to one of two
 * values.
 */
using NorvoDex.Core.Constants;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace NorvoDex.Rhino.Utils.SelectionUtils
{
    public static class CommandUtils
    {
        /// <summary>
        /// Same as the full overload, with the pre-selection flag discarded.
        /// </summary>
        public static Result GetBlocksWithAnyUserTextKey(RhinoDoc doc, IReadOnlyCollection<string> keys, SearchScope scope, out List<ObjRef> matches,
            string prompt = "Please select Cargo")
        {
            return GetBlocksWithAnyUserTextKey(doc, keys, scope,
                out matches,
                out _,
                prompt);
        }

        public static Result GetBlocksWithAnyUserTextKey(RhinoDoc doc, IReadOnlyCollection<string> keys, SearchScope scope, out List<ObjRef> matches,
            out bool isPreSelected,
            string prompt = "Please select Cargo.")
        {
            matches = new List<ObjRef>();
            isPreSelected = false;
            // Null or empty keys return Nothing without prompting.
            if (keys == null || keys.Count == 0)
                return Result.Nothing;

            var preSelected = doc.Objects.GetSelectedObjects(false, false)
                .Where(o => o.ObjectType == ObjectType.InstanceReference)
                .Where(rhinoObj =>
                {
                    if (rhinoObj is not InstanceObject)
                        return false;

                    // Scopes other than Both and InstanceOnly match nothing here, so the selection
                    // falls through to the prompt.
                    if ((scope == SearchScope.Both || scope == SearchScope.InstanceOnly) && BlockSelectionUtils.HasAnyKey(rhinoObj, keys))
                        return true;
                    return false;
                })
                .Select(o => new ObjRef(o))
                .ToList();

            // Any matching pre-selection wins outright and no prompt is shown. Non-matching
            // selected objects are ignored.
            if (preSelected.Count > 0)
            {
                matches = preSelected;
                isPreSelected = true;
                return Result.Success;
            }

            GetObject go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = ObjectType.InstanceReference;
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // The picker does not take pre-selected objects and clears the selection before
            // picking. GetMultiple(1, 0) asks for at least one object with no upper limit.
            go.EnablePreSelect(false, true);
            go.DeselectAllBeforePostSelect = true;
            go.GetMultiple(1, 0);
            var result = go.CommandResult();
            if (result != Result.Success)
                return result;

            var objs = go.Objects();
            if (objs == null || objs.Length == 0)
                return Result.Nothing;

            // Picked instances without any key are dropped. If none remain, the result is Nothing
            // with matches empty and isPreSelected false.
            var filtered = objs.Where(r => 
            { 
                var rhinoObj = r.Object();
                
                if (rhinoObj is not InstanceObject)
                    return false;

                if ((scope == SearchScope.Both || scope == SearchScope.InstanceOnly) && BlockSelectionUtils.HasAnyKey(rhinoObj, keys))
                    return true;
                return false;
            }).ToList();
            if (filtered.Count == 0)
                return Result.Nothing;

            matches = filtered;
            return Result.Success;
        }

        /// <summary>
        /// Enter returns the toggle's current value, while Cancel returns the initial value and
        /// discards any changes. With immediate, a click on the option ends the prompt with the new
        /// value. Without it, the prompt repeats until Enter or Cancel. Other results re-prompt.
        /// Example: with initialToggleOn true, immediate, and one click on State, the method
        /// returns offValue.
        /// </summary>
        public static T AskToggle<T>(string prompt, bool initialToggleOn, T onValue, T offValue, bool immediate = true)
        {
            var go = new GetOption();
            go.SetCommandPrompt(prompt);
            go.AcceptNothing(true);

            // "OFF" labels false and "ON" labels true.
            var opt = new OptionToggle(initialToggleOn, "OFF", "ON");
            go.AddOptionToggle("State", ref opt);

            while (true)
            {
                var gr = go.Get();
                switch (gr)
                {
                    case GetResult.Cancel:
                        return !initialToggleOn ? offValue : onValue;
                    case GetResult.Nothing:
                        return !opt.CurrentValue ? offValue : onValue;
                }
                if (gr == GetResult.Option && immediate)
                    break;
            }

            return !opt.CurrentValue ? offValue : onValue;
        }
    }
}
