/*
 * Mutable tower rigging sizes: two outer diameters, frame height and width, and extra length per
 * side.
 */
namespace NorvoDex.Core.Dto.CraneDto;

public sealed class TowerRiggingData
{
    public double OdSmallMm { get; set; }
    public double OdLargeMm { get; set; }
    public double FrameHeightMm { get; set; }
    public double FrameWidthMm { get; set; }
    public double AddToLengthEachSideMm { get; set; }
}
