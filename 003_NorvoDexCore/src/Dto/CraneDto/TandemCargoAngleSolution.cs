/*
 * Result of solving a tandem lift move: angle changes for both cranes, their target hook points,
 * the pivot and the heading change in degrees.
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

/// <summary>
/// Immutable value with no checks; the primary and partner fields pair up as motion and target hook
/// for each crane.
/// </summary>
public readonly struct TandemCargoAngleSolution
{
    public TandemCargoAngleSolution(
        CraneAngleDelta primaryMotion,
        CraneAngleDelta partnerMotion,
        Point3d primaryTargetHook,
        Point3d partnerTargetHook,
        Point3d pivot,
        double headingDeltaDeg)
    {
        PrimaryMotion = primaryMotion;
        PartnerMotion = partnerMotion;
        PrimaryTargetHook = primaryTargetHook;
        PartnerTargetHook = partnerTargetHook;
        Pivot = pivot;
        HeadingDeltaDeg = headingDeltaDeg;
    }

    public CraneAngleDelta PrimaryMotion { get; }
    public CraneAngleDelta PartnerMotion { get; }
    public Point3d PrimaryTargetHook { get; }
    public Point3d PartnerTargetHook { get; }
    public Point3d Pivot { get; }
    public double HeadingDeltaDeg { get; }
}
