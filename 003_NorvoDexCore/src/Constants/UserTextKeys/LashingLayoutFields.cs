/*
 * Builds the key strings under which lashing layout inputs and results are stored as user text.
 * Keys are dot-separated paths from fixed segments: inputs start with "Input." followed by
 * "Vessel." or "Cargo.", and results start with "Result.". Per-row lashing keys come from methods
 * taking the row number. Because the key text is the stored format, renaming a constant that uses
 * `nameof` changes its key, and previously written keys would no longer match.
 */
namespace NorvoDex.Core.Constants.UserTextKeys;

public static class LashingLayoutFields
{
    /// <summary>
    /// Each segment ends in a dot, so joining them needs no separators. `Input + Vessel + "Type"`
    /// gives "Input.Vessel.Type".
    /// </summary>
    private const string Lashing = "Lashing.";
    private const string Cargo = "Cargo.";
    private const string Vessel = "Vessel.";
    private const string Input = "Input.";
    private const string Result = "Result.";

    /// <summary>
    /// The vessel keys end in short literals rather than `nameof`. `VesselLpp` is stored as
    /// "Input.Vessel.Lpp", not "Input.Vessel.VesselLpp".
    /// </summary>
    public const string VesselType = Input + Vessel + "Type";
    public const string VesselLpp = Input + Vessel + "Lpp";
    public const string VesselBeam = Input + Vessel + "Beam";
    public const string VesselSpeed = Input + Vessel + "Speed";
    public const string VesselGm = Input + Vessel + "Gm";
    public const string CargoName = Input + Cargo + "Name";
    public const string CargoMass = Input + Cargo + "Mass";
    /// <summary>
    /// `nameof` gives the constant's own name, so this key is "Input.Cargo.Friction".
    /// </summary>
    public const string Friction = Input + Cargo + nameof(Friction);
    public const string WindExposedAreaTransverse = Input + Cargo + nameof(WindExposedAreaTransverse);
    public const string WindExposedAreaLongitudinal = Input + Cargo + nameof(WindExposedAreaLongitudinal);
    public const string SeaExposedAreaTransverse = Input + Cargo + nameof(SeaExposedAreaTransverse);
    public const string SeaExposedAreaLongitudinal = Input + Cargo + nameof(SeaExposedAreaLongitudinal);
    public const string TippingLeverArm = Input + Cargo + nameof(TippingLeverArm);
    public const string StabilityLeverArm = Input + Cargo + nameof(StabilityLeverArm);
    /// <summary>
    /// The calculation method and both position selections are stored under the Cargo segment, for
    /// example "Input.Cargo.VerticalPosition".
    /// </summary>
    public const string CalculationMethod = Input + Cargo + nameof(CalculationMethod);
    public const string VerticalPosition = Input + Cargo + nameof(VerticalPosition);
    public const string LongitudinalPosition = Input + Cargo + nameof(LongitudinalPosition);
    /// <summary>
    /// Result keys have no Vessel or Cargo segment. This one is "Result.ActualTransverseForce".
    /// </summary>
    public const string ActualTransverseForce = Result + nameof(ActualTransverseForce);
    public const string ActualLongitudinalForce = Result + nameof(ActualLongitudinalForce);
    public const string ActualTippingMoment = Result + nameof(ActualTippingMoment);
    public const string TransverseCapacityPort = Result + nameof(TransverseCapacityPort);
    public const string TransverseCapacityPortStatus = Result + nameof(TransverseCapacityPortStatus);
    public const string TransverseCapacityStarboard = Result + nameof(TransverseCapacityStarboard);
    public const string TransverseCapacityStarboardStatus = Result + nameof(TransverseCapacityStarboardStatus);
    public const string LongitudinalCapacityForward = Result + nameof(LongitudinalCapacityForward);
    public const string LongitudinalCapacityForwardStatus = Result + nameof(LongitudinalCapacityForwardStatus);
    public const string LongitudinalCapacityAft = Result + nameof(LongitudinalCapacityAft);
    public const string LongitudinalCapacityAftStatus = Result + nameof(LongitudinalCapacityAftStatus);
    public const string TippingCapacityPort = Result + nameof(TippingCapacityPort);
    public const string TippingCapacityPortStatus = Result + nameof(TippingCapacityPortStatus);
    public const string TippingCapacityStarboard = Result + nameof(TippingCapacityStarboard);
    public const string TippingCapacityStarboardStatus = Result + nameof(TippingCapacityStarboardStatus);
    public const string TransverseAcceleration = Result + nameof(TransverseAcceleration);
    public const string VerticalAcceleration = Result + nameof(VerticalAcceleration);
    public const string LongitudinalAcceleration = Result + nameof(LongitudinalAcceleration);
    public const string WarningMessage = Result + nameof(WarningMessage);

    /// <summary>
    /// Row keys put the number directly after "Row". Row 3 gives "Input.Lashing.Row3.MSL", and the
    /// other row methods swap only the final part.
    /// </summary>
    public static string LashingMaxSecuringLoad(int rowNumber) => $"{Input}{Lashing}Row{rowNumber}.MSL";
    public static string LashingVerticalAngle(int rowNumber) => $"{Input}{Lashing}Row{rowNumber}.Alpha";
    public static string LashingHorizontalAngle(int rowNumber) => $"{Input}{Lashing}Row{rowNumber}.Beta";
    public static string LashingHorizontalDistance(int rowNumber) => $"{Input}{Lashing}Row{rowNumber}.Distance";
    /// <summary>
    /// The direction keys use full words, unlike the abbreviated MSL, Alpha, Beta and Distance
    /// suffixes above. Row 2 gives "Input.Lashing.Row2.TransverseDirection".
    /// </summary>
    public static string LashingTransverseDirection(int rowNumber) => $"{Input}{Lashing}Row{rowNumber}.TransverseDirection";
    public static string LashingLongitudinalDirection(int rowNumber) => $"{Input}{Lashing}Row{rowNumber}.LongitudinalDirection";
}
