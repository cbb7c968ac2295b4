/*
 * Complete input for a lashing report. It covers the selected positions, ship particulars, cargo
 * mass and friction, wind and sea exposed areas in both directions, tipping and stability lever
 * arms, the chosen method and the list of lashings.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class LashingReportInput
{
    public int SelectedVerticalPosition { get; set; }

    public int SelectedLongitudinalPosition { get; set; }
    public double Lpp { get; set; }

    public double Beam { get; set; }

    public double Speed { get; set; }

    public double Gm { get; set; }

    public double CargoMass { get; set; }

    public double Friction { get; set; }

    public double WindExposedAreaTransverse { get; set; }

    public double WindExposedAreaLongitudinal { get; set; }

    public double SeaExposedAreaTransverse { get; set; }

    public double SeaExposedAreaLongitudinal { get; set; }

    public double TippingLeverArm { get; set; }

    public double StabilityLeverArm { get; set; }

    public LashingCalculationMethod SelectedCalculationMethod { get; set; }

    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<LashingInputData> Lashings { get; set; } = Array.Empty<LashingInputData>();
}
