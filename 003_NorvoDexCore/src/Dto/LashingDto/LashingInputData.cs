/*
 * Input for one lashing: its number, maximum securing load, vertical and horizontal angles,
 * horizontal distance, and the enum directions that LashingCodeMapper produces from integer codes.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class LashingInputData
{
    public int Number { get; set; }
    public double MaxSecuringLoad { get; set; }
    public double VerticalAngle { get; set; }
    public double HorizontalAngle { get; set; }
    public double HorizontalDistance { get; set; }
    public LashingTransverseDirection TransverseDirection { get; set; }
    public LashingLongitudinalDirection LongitudinalDirection { get; set; }
}
