using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

/// <summary>
/// Start state captured before a move so that deltas can be applied to it.
/// </summary>
public sealed class CraneMoveContext
{
    public CraneInfo? PrimaryCrane { get; set; }

    public double PrimaryStartSwingDeg { get; set; }

    public double PrimaryStartLuffingDeg { get; set; }

    /// <summary>
    /// Start hooks stay Unset when not captured; the partner fields apply only to tandem lifts.
    /// </summary>
    public Point3d PrimaryStartHook { get; set; } = Point3d.Unset;

    public CraneInfo? PartnerCrane { get; set; }

    public double PartnerStartSwingDeg { get; set; }

    public double PartnerStartLuffingDeg { get; set; }

    public Point3d PartnerStartHook { get; set; } = Point3d.Unset;

    /// <summary>
    /// World-space vector from hook attachment to cargo CoG.
    /// </summary>
    public Vector3d LoadVector { get; set; }

    /// <summary>
    /// Defaults to an empty snapshot made with argument 0, so the property is never null.
    /// </summary>
    public CraneRiggingMotionSnapshot RiggingSnapshot { get; set; } = CraneRiggingMotionSnapshot.Empty(0);

    public RiggingMoveAngle MoveAngle { get; set; } = RiggingMoveAngle.FixedAngle;

    /// <summary>When true (default), the rig is kept at its current height.</summary>
    public bool KeepRigAtCurrentHeight { get; set; } = true;
}
