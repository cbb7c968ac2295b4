/*
 * Deserialization shape for layer visibility settings: labelled groups of layer names for vessel,
 * covers and cargo.
 */
namespace NorvoDex.Core.Config;

public sealed class LayerManagementConfig
{
    public int Version { get; set; }
    public List<LayerVisibilityItemConfig> Vessel { get; set; } = new();
    public List<LayerVisibilityItemConfig> Covers { get; set; } = new();
    public List<LayerVisibilityItemConfig> Cargo { get; set; } = new();
}

public sealed class LayerVisibilityItemConfig
{
    public string Label { get; set; } = string.Empty;
    public List<string> Layers { get; set; } = new();
}
