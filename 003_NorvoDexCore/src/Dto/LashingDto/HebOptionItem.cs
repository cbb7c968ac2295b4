/*
 * An option that cannot change after construction. It carries a key, a display label, a block name
 * and block file name, badge text and an optional subtitle that defaults to empty.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class HebOptionItem
{
    public HebOptionItem(string key, string displayLabel, string blockName, string blockFileName, string badgeText, string subtitle = "")
    {
        Key = key;
        DisplayLabel = displayLabel;
        BlockName = blockName;
        BlockFileName = blockFileName;
        BadgeText = badgeText;
        Subtitle = subtitle;
    }

    public string Key { get; }
    public string DisplayLabel { get; }
    public string BlockName { get; }
    public string BlockFileName { get; }
    public string BadgeText { get; }
    public string Subtitle { get; }

    /// <summary>
    /// An option whose block name is null, empty or whitespace counts as the none choice, whatever
    /// its key or label.
    /// </summary>
    public bool IsNone => string.IsNullOrWhiteSpace(BlockName);

    /// <summary>
    /// Returns DisplayLabel, so controls that render items through ToString show the label.
    /// </summary>
    public override string ToString()
    {
        return DisplayLabel;
    }
}
