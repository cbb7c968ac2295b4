/*
 * Counts of the layers whose visibility update succeeded and of those that failed.
 */
namespace NorvoDex.Core.Dto.LayerManagement;

public sealed class LayerVisibilityResult
{
    public int UpdatedCount { get; set; }

    public int FailedCount { get; set; }
}
