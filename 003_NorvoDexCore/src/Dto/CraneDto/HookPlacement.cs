/*
 * Mutable placement of one hook: its points, a reference point and a yaw in degrees.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class HookPlacement
{
    public IReadOnlyList<Point3d> Points { get; set; } = Array.Empty<Point3d>();
    public Point3d Reference { get; set; }
    public double YawDeg { get; set; }
}
