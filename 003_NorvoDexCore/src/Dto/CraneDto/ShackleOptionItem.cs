/*
 * Describes one selectable shackle: its key, label, block source and weight, plus a shared None
 * entry.
 */
using System;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class ShackleOptionItem
{
    public const string NoneKey = "None";

    public ShackleOptionItem(
        string key,
        string displayLabel,
        string blockName,
        string blockFileName,
        string folder,
        double weightTons = 0.0)
    {
        Key = key;
        DisplayLabel = displayLabel;
        BlockName = blockName;
        BlockFileName = blockFileName;
        Folder = folder;
        WeightTons = weightTons;
    }

    public string Key { get; }
    public string DisplayLabel { get; }
    public string BlockName { get; }
    public string BlockFileName { get; }
    public string Folder { get; }
    public double WeightTons { get; }
    /// <summary>
    /// Compares ignoring case, so any item keyed "none" counts as None, not only the shared
    /// instance.
    /// </summary>
    public bool IsNone => string.Equals(Key, NoneKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Shared instance with empty block fields and zero weight.
    /// </summary>
    public static ShackleOptionItem None { get; } =
        new(NoneKey, "None", string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Returns the label, so text built from the item shows the label.
    /// </summary>
    public override string ToString() => DisplayLabel;
}
