/*
 * Pairs the primary crane's angle change with the partner hook point it is aimed at.
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

public readonly struct TandemReachTarget
{
    public TandemReachTarget(
        CraneAngleDelta primaryMotion,
        Point3d partnerHook)
    {
        PrimaryMotion = primaryMotion;
        PartnerHook = partnerHook;
    }

    public CraneAngleDelta PrimaryMotion { get; }
    public Point3d PartnerHook { get; }
}
