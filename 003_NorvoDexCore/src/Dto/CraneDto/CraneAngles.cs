namespace NorvoDex.Core.Dto.CraneDto;

/// <summary>
/// Pose summary for one crane after a planned move.
/// </summary>
public sealed class CraneAngles
{
    /// <summary>Cumulative swing angle in degrees.</summary>
    public double SwingDeg { get; set; }

    /// <summary>Cumulative luffing angle in degrees.</summary>
    public double LuffingDeg { get; set; }

    /// <summary>Horizontal distance from the crane swing centre to the cargo in the current pose.</summary>
    public double DistanceMm { get; set; }
}
