/*
 * Records the chosen top and bottom point positions and shackle keys for one spreader, keyed by
 * spreader key; all fields start empty.
 */
using System.Collections.Generic;

namespace NorvoDex.Core.Dto.CraneDto;

// Active lifting points and shackles for one specific spreader.
public sealed class SpreaderLiftingSelection
{
    public string SpreaderKey { get; set; } = string.Empty;
    public List<SpreaderSelectedPoint> TopPoints { get; set; } = new();
    public List<SpreaderSelectedPoint> BottomPoints { get; set; } = new();
    public string TopShackleKey { get; set; } = string.Empty;
    public string BottomShackleKey { get; set; } = string.Empty;
}
