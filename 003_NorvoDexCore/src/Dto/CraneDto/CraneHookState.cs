/*
 * Hook start and end points of one crane, both Point3d.Unset until assigned, plus a swing delta.
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class CraneHookState
{
    public int CraneId { get; set; }

    public Point3d HookStart { get; set; } = Point3d.Unset;

    public Point3d HookEnd { get; set; } = Point3d.Unset;

    public double SwingDeltaDeg { get; set; }
}
