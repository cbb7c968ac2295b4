/*
 * Deserialization shape for the HEB option list. `HebOptionsConfigProvider` validates each entry
 * and turns it into a `LashingDto.HebOptionItem`.
 */
using NorvoDex.Core.Dto;

namespace NorvoDex.Core.Config;

public sealed class HebOptionsConfig
{
    public List<HebOptionConfig> Options { get; set; } = new();
}

public sealed class HebOptionConfig
{
    public string Key { get; set; } = string.Empty;
    public string DisplayLabel { get; set; } = string.Empty;
    public string BlockName { get; set; } = string.Empty;
    public string BlockFileName { get; set; } = string.Empty;
    public string BadgeText { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
}
