/*
 * A flat row of per-lashing values for a calculation table. It holds the lashing's inputs, the
 * derived angle and lever arm, and separate results for the Advanced method (factor and CS) and
 * the Alternative method (Fx, Fy and CS).
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class LashingCalculationRow
{
    public int Number { get; set; }
    public double MaxSecuringLoad { get; set; }
    /// <summary>
    /// The directions are held here as display text, unlike the enum values in LashingInputData.
    /// </summary>
    public string TransverseDirection { get; set; } = string.Empty;
    public string LongitudinalDirection { get; set; } = string.Empty;
    public double VerticalAngle { get; set; }
    public double HorizontalAngle { get; set; }
    public double HorizontalDistance { get; set; }
    public double AdjustedAngle { get; set; }
    public double LeverArm { get; set; }
    public double AdvancedFactor { get; set; }
    public double AdvancedCs { get; set; }
    public double AlternativeFx { get; set; }
    public double AlternativeFy { get; set; }
    public double AlternativeCs { get; set; }
    /// <summary>
    /// ExcludedFromTipping and HighBeta are text values, not booleans.
    /// </summary>
    public string ExcludedFromTipping { get; set; } = string.Empty;
    public string HighBeta { get; set; } = string.Empty;
}
