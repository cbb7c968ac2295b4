/*
 * Mutable record of one lashing calculation: accelerations and forces, port/starboard and
 * forward/aft capacities each with a status label, messages, and rows for the acceleration,
 * calculation and capacity breakdown tables. Strings default to empty and lists to empty arrays,
 * so a snapshot with nothing set can be shown without null checks.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class LashingSnapshot
{
    public double SpeedLengthCorrection { get; set; }

    public double BeamOverGm { get; set; }

    public double TransverseAcceleration { get; set; }

    public double VerticalAcceleration { get; set; }

    public double LongitudinalAcceleration { get; set; }

    public double TransverseForce { get; set; }

    public double LongitudinalForce { get; set; }

    public double TippingMoment { get; set; }

    /// <summary>
    /// Each capacity value pairs with the status string of the same name plus Status further down.
    /// </summary>
    public double TransverseCapacityPort { get; set; }

    public double TransverseCapacityStarboard { get; set; }

    public double LongitudinalCapacityForward { get; set; }

    public double LongitudinalCapacityAft { get; set; }

    public double TippingCapacityPort { get; set; }

    public double TippingCapacityStarboard { get; set; }

    public IReadOnlyList<string> Messages { get; set; } = Array.Empty<string>();

    public string SelectedCalculationMethodLabel { get; set; } = string.Empty;

    public string TransverseCapacityPortStatus { get; set; } = string.Empty;

    public string TransverseCapacityStarboardStatus { get; set; } = string.Empty;

    public string LongitudinalCapacityForwardStatus { get; set; } = string.Empty;

    public string LongitudinalCapacityAftStatus { get; set; } = string.Empty;

    public string TippingCapacityPortStatus { get; set; } = string.Empty;

    public string TippingCapacityStarboardStatus { get; set; } = string.Empty;

    /// <summary>Compact label for unhealthy lashings left out of the capacity sum (empty when none).</summary>
    public string ExcludedLashingSummary { get; set; } = string.Empty;

    public IReadOnlyList<AccelerationTableRow> AccelerationRows { get; set; } = Array.Empty<AccelerationTableRow>();

    public IReadOnlyList<AccelerationTableRow> VerticalAccelerationRows { get; set; } = Array.Empty<AccelerationTableRow>();

    public IReadOnlyList<LashingCalculationRow> CalculationRows { get; set; } = Array.Empty<LashingCalculationRow>();

    public IReadOnlyList<CapacityBreakdownRow> CapacityBreakdowns { get; set; } = Array.Empty<CapacityBreakdownRow>();

    /// <summary>
    /// Empty returns one shared instance; because the setters are public, changing it would change
    /// it for every user of Empty, so fill a new LashingSnapshot instead.
    /// </summary>
    public static LashingSnapshot Empty { get; } = new();
}
