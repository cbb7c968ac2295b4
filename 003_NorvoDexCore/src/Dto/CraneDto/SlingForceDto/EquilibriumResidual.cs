/*
 * Mutable leftover force and moment from an equilibrium sum.
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto.SlingForceDto;

public sealed class EquilibriumResidual
{
    public Vector3d ForceKn { get; set; }
    public Vector3d MomentKnM { get; set; }
}
