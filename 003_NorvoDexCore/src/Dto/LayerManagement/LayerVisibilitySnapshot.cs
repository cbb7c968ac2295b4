/*
 * Counts of the layers requested, found and visible at one moment.
 */
namespace NorvoDex.Core.Dto.LayerManagement;

public sealed class LayerVisibilitySnapshot
{
    public int RequestedCount { get; set; }

    public int FoundCount { get; set; }

    public int VisibleCount { get; set; }
}
