/*
 * A mutable result holder that groups points, a height, lifting points, sling lines and spreader
 * and shackle placements, all filled in property by property by the caller.
 */
using NorvoDex.Core.Dto.CraneDto;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator;

internal sealed class ThreeSpreaderCargoToTopResult
{
    public Point3d Center { get; set; }
    public Point3d TopAttachNear { get; set; }
    public Point3d TopAttachFar { get; set; }
    public Point3d TopAttachBottomNear { get; set; }
    public Point3d TopAttachBottomFar { get; set; }
    public double TopAttachZ { get; set; }
    public Point3d TopCenter { get; set; }
    /// <summary>
    /// List properties start as empty arrays, so a result whose lists were never assigned
    /// enumerates as empty rather than null.
    /// </summary>
    public IReadOnlyList<Point3d> LiftingPoints { get; set; } = Array.Empty<Point3d>();
    public IReadOnlyList<Line> SlingLines { get; set; } = Array.Empty<Line>();

    public IReadOnlyList<SpreaderPlacement> SpreaderPlacements { get; set; } = Array.Empty<SpreaderPlacement>();
    public IReadOnlyList<SpreaderShacklePlacement> SpreaderShacklePlacements { get; set; } =
        Array.Empty<SpreaderShacklePlacement>();
}
