using NorvoDex.Core.Constants;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

/// <summary>
/// Mutable state and limits for one crane in the scene.
/// </summary>
public sealed class CraneInfo
{
    public int Id { get; set; }

    /// <summary>Identity of the lower body part. Null if the part isn't in the scene anymore.</summary>
    public CranePartInfo? LowerBody { get; set; }

    /// <summary>Identity of the upper body part. Null if the part isn't in the scene anymore.</summary>
    public CranePartInfo? UpperBody { get; set; }

    /// <summary>Identity of the jib part. Null if the part isn't in the scene anymore.</summary>
    public CranePartInfo? Jib { get; set; }

    /// <summary>Current accumulated swing angle in degrees.</summary>
    public double CurrentSwingDeg { get; set; }

    /// <summary>Current jib luffing angle in degrees.</summary>
    public double CurrentLuffingDeg { get; set; }

    /// <summary>
    /// Distance (mm) from the swing axis to the hook (<see cref="CurrentHookLoadCog"/>) in the current pose.
    /// </summary>
    public double CurrentDistanceMm { get; set; }

    /// <summary>Load currently on the hook in metric tons (t). 0 = not under load.</summary>
    public double HookLoad { get; set; }

    /// <summary>False once the crane has been deleted from the Rhino document.</summary>
    public bool IsActive { get; set; }

    /// <summary>GUID of the lifting cargo currently attached to the hook, if any.</summary>
    public Guid LiftingCargoId { get; set; }

    /// <summary>
    /// The limit fields below carry no validation here; the luffing defaults of 15 and 82 are used
    /// only until they are set.
    /// </summary>
    public double JibLengthMm { get; set; }

    public double JibWeightTons { get; set; }

    public double HingeOffsetMm { get; set; }

    public double HookRollRadiusMm { get; set; }

    public double MinLuffingDeg { get; set; } = 15;

    public double MaxLuffingDeg { get; set; } = 82;

    public double MaxDistanceInMm { get; set; }

    public double MinDistanceInMm { get; set; }

    /// <summary>
    /// Effective safe-working-load table; defaults to <see cref="LoadChart.Unconstrained"/>.
    /// </summary>
    public LoadChart LoadChart { get; set; } = LoadChart.Unconstrained;

    /// <summary>
    /// World points start as Point3d.Unset until the pose is computed.
    /// </summary>
    public Point3d SwingBasePoint { get; set; } = Point3d.Unset;

    /// <summary>
    /// World position of the jib sheave.
    /// </summary>
    public Point3d CurrentSheavePoint { get; set; } = Point3d.Unset;

    /// <summary>Jib CoG world position.</summary>
    public Point3d CurrentJibCog { get; set; } = Point3d.Unset;

    /// <summary>CoG of the hook load.</summary>
    public Point3d CurrentHookLoadCog { get; set; } = Point3d.Unset;
}
