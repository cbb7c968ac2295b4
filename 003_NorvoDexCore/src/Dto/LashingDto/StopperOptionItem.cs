/*
 * Immutable option for choosing a stopper block, with a key, display and badge text, block name
 * and file, and a maximum kN rating. An option whose block name is blank counts as the none
 * choice, and ToString returns the display label.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class StopperOptionItem
{
    public StopperOptionItem(string key, string displayLabel, string blockName, string blockFileName, string badgeText, string subtitle = "", double maxKn = 0d)
    {
        Key = key;
        DisplayLabel = displayLabel;
        BlockName = blockName;
        BlockFileName = blockFileName;
        BadgeText = badgeText;
        Subtitle = subtitle;
        MaxKn = maxKn;
    }

    public string Key { get; }

    public string DisplayLabel { get; }

    public string BlockName { get; }

    /// <summary>File name of the block's .3dm, when the block is imported from a file.</summary>
    public string BlockFileName { get; }

    public string BadgeText { get; }

    public string Subtitle { get; }

    public double MaxKn { get; }

    public bool IsNone => string.IsNullOrWhiteSpace(BlockName);

    public override string ToString() => DisplayLabel;
}
