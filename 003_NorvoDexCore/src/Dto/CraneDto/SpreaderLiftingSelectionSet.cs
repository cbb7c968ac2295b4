/*
 * Keeps one lifting selection per spreader key, where keys match ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class SpreaderLiftingSelectionSet
{
    public List<SpreaderLiftingSelection> Selections { get; set; } = new();

    public SpreaderLiftingSelection? Find(string spreaderKey)
    {
        // Returns the first match ignoring case, or null when none matches.
        return Selections.FirstOrDefault(s =>
            string.Equals(s.SpreaderKey, spreaderKey, StringComparison.OrdinalIgnoreCase));
    }

    public void Upsert(SpreaderLiftingSelection? selection)
    {
        if (selection == null)
            return;
        // Removes every entry with the same key, ignoring case, so duplicates collapse and the new
        // selection is appended at the end.
        Selections.RemoveAll(s => string.Equals(s.SpreaderKey, selection.SpreaderKey, StringComparison.OrdinalIgnoreCase));
        Selections.Add(selection);
    }
}
