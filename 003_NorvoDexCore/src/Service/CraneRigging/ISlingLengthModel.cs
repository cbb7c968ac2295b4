using NorvoDex.Core.Dto.CraneDto;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging;

/// <summary>
/// Models the (non-linear) hook-height to sling-distance relationship.
/// </summary>
internal interface ISlingLengthModel
{
    /// <summary>
    /// Lengths in millimetres; the shortest sling that reaches from hook to COG.
    /// </summary>
    double MinimumSlingLength(Point3d cog, HookOffsets hook);

    /// <summary>
    /// Hook end height for a given sling length, found by solving a non-linear relation.
    /// </summary>
    double SolveHookEndZ(Point3d cog, double slingLengthMm, HookOffsets hook);
}
