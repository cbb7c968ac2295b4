namespace NorvoDex.Core.Service.CraneMotion;

/// <summary>
/// Solver for a crane that carries its load alone.
/// </summary>
public interface ISingleCraneMotionSolver : ICraneMotionSolver
{
}
