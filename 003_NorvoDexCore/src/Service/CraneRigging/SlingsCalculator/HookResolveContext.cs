/*
 * Carries what a hook resolver reads: the upper attach points, the yaw in radians, and the rigging
 * input.
 */
using NorvoDex.Core.Dto.CraneDto;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator;

internal sealed class HookResolveContext
{
    /// <summary>
    /// Defaults to empty, so a resolver given an unset context returns empty lists.
    /// </summary>
    public IReadOnlyList<Point3d> UpperAttachPoints { get; set; } = Array.Empty<Point3d>();
    public double Yaw { get; set; }
    public RiggingGeometryInput Input { get; set; } = null!;
}
