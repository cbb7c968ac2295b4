using NorvoDex.Core.Dto.CraneDto;

namespace NorvoDex.Core.Service.CraneMotion;

/// <summary>
/// Interface for rotating a yawing cargo by a given heading angle around its cog hook top slinging points.
/// </summary>
public interface ITandemCargoAngleSolver
{
    /// <summary>
    /// Heading change in degrees; tolerance defaults to 1e-6.
    /// </summary>
    TandemCargoAngleSolution Solve(CraneMoveContext context, double headingDeltaDeg, double tolerance = 1e-6);
}
