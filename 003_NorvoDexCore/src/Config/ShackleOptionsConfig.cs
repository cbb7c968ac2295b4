/*
 * Deserialization shape for shackle options. Each entry carries a key, label, block name and file,
 * weight in tons and folder.
 */
namespace NorvoDex.Core.Config;

public sealed class ShackleOptionsConfig
{
    public List<ShackleOptionConfig> Options { get; set; } = new();
}

public sealed class ShackleOptionConfig
{
    public string Key { get; set; } = string.Empty;
    public string DisplayLabel { get; set; } = string.Empty;
    public string BlockName { get; set; } = string.Empty;
    public string BlockFileName { get; set; } = string.Empty;
    public double WeightTons { get; set; }
    public string Folder { get; set; } = string.Empty;
}
