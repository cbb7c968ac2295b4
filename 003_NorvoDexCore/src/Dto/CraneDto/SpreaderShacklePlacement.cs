/*
 * Where and how a shackle sits on a spreader: role, level, attachment point, pin axis and load
 * axis.
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class SpreaderShacklePlacement
{
    public SpreaderRole SpreaderRole { get; set; }
    public SpreaderAttachmentLevel Level { get; set; }
    public Point3d AttachmentPoint { get; set; }
    public Vector3d PinAxis { get; set; }
    public Vector3d LoadAxis { get; set; }
}
