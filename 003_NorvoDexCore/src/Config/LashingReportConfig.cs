/*
 * Deserialization target for the lashing report settings. It holds the selectable choice lists,
 * the base acceleration tables and per-position correction rows, plus default input values and
 * default lashing rows. `LashingReportConfigProvider` checks that the table sizes match the choice
 * lists and that every default code names an existing choice.
 */
namespace NorvoDex.Core.Config;

public sealed class LashingReportConfig
{
    public List<LashingChoiceConfig> CalculationMethods { get; set; } = new();
    public List<LashingChoiceConfig> VerticalPositions { get; set; } = new();
    public List<LashingChoiceConfig> LongitudinalPositions { get; set; } = new();
    public List<LashingChoiceConfig> TransverseDirections { get; set; } = new();
    public List<LashingChoiceConfig> LongitudinalDirections { get; set; } = new();
    /// <summary>
    /// Validated as one row per vertical position, each row holding one value per longitudinal
    /// position.
    /// </summary>
    public List<List<double>> BaseTransverseAccelerations { get; set; } = new();
    /// <summary>
    /// One value per vertical position, matched by count.
    /// </summary>
    public List<double> BaseLongitudinalAccelerations { get; set; } = new();
    /// <summary>
    /// One value per longitudinal position, matched by count.
    /// </summary>
    public List<double> BaseVerticalAccelerations { get; set; } = new();
    /// <summary>
    /// One entry per vertical position, matched by count.
    /// </summary>
    public List<PositionCorrectionConfig> PositionCorrections { get; set; } = new();
    public LashingDefaultConfig Defaults { get; set; } = new();
}

public sealed class LashingChoiceConfig
{
    /// <summary>
    /// The code that defaults and direction codes are matched against. It is not a list index.
    /// </summary>
    public int Value { get; set; }
    public string Label { get; set; } = string.Empty;
}

public sealed class PositionCorrectionConfig
{
    public double Factor { get; set; }
    public double Exponent { get; set; }
    /// <summary>
    /// Anchors are keyed by integer and are not checked against any choice list.
    /// </summary>
    public Dictionary<int, double> Anchors { get; set; } = new();
}

public sealed class LashingDefaultConfig
{
    public string VesselName { get; set; } = string.Empty;
    public string VesselId { get; set; } = string.Empty;
    public double Lpp { get; set; }
    public double Beam { get; set; }
    public double Speed { get; set; }
    public double Gm { get; set; }
    public string CargoName { get; set; } = string.Empty;
    public double CargoMass { get; set; }
    public double Friction { get; set; }
    public double WindExposedAreaTransverse { get; set; }
    public double WindExposedAreaLongitudinal { get; set; }
    public double SeaExposedAreaTransverse { get; set; }
    public double SeaExposedAreaLongitudinal { get; set; }
    public double TippingLeverArm { get; set; }
    public double StabilityLeverArm { get; set; }
    /// <summary>
    /// The three `Selected…` values must each equal the `Value` of a choice in the matching list.
    /// </summary>
    public int SelectedCalculationMethod { get; set; }
    public int SelectedVerticalPosition { get; set; }
    public int SelectedLongitudinalPosition { get; set; }
    public List<LashingInputDefaultConfig> Lashings { get; set; } = new();
}

public sealed class LashingInputDefaultConfig
{
    public int Number { get; set; }
    /// <summary>
    /// Null leaves the row's value unset.
    /// </summary>
    public double? MaxSecuringLoad { get; set; }
    public double? VerticalAngle { get; set; }
    public double? HorizontalAngle { get; set; }
    public double? HorizontalDistance { get; set; }
    /// <summary>
    /// Both direction codes must equal a `Value` in the transverse or longitudinal direction list
    /// respectively.
    /// </summary>
    public int TransverseDirectionCode { get; set; }
    public int LongitudinalDirectionCode { get; set; }
}
