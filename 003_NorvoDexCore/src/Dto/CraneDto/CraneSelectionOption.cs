/*
 * Pairs a display label with the crane ids it selects; stores both as given.
 */
using System.Collections.Generic;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class CraneSelectionOption
{
    public CraneSelectionOption(string label, IReadOnlyList<int> craneIds)
    {
        Label = label;
        CraneIds = craneIds;
    }

    public string Label { get; }
    public IReadOnlyList<int> CraneIds { get; }
}
