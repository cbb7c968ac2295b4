using NorvoDex.Core.Dto.CraneDto;

namespace NorvoDex.Core.Service.CraneMotion;

/// <summary>
/// Interface for rotating a crane jib by a given heading angle around its slewing axis.
/// </summary>
public interface ICraneMotionSolver
{
    /// <summary>
    /// Deltas are requested amounts; the solution may apply less than asked.
    /// </summary>
    CraneMotionSolution Solve(
        CraneMoveContext context,
        double swingDeltaRequested,
        double luffingDeltaRequested);
}
