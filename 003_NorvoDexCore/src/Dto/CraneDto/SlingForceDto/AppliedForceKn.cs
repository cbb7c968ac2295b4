/*
 * One applied force in kilonewtons with its point of action in millimetres and a text description.
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto.SlingForceDto;

public readonly struct AppliedForceKn
{
    public AppliedForceKn(Point3d positionMm, Vector3d forceKn, string description)
    {
        PositionMm = positionMm;
        ForceKn = forceKn;
        Description = description;
    }

    public Point3d PositionMm { get; }
    public Vector3d ForceKn { get; }
    public string Description { get; }
}
