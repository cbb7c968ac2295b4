namespace NorvoDex.Core.Service.CraneMotion;

/// <summary>
/// Solver for two cranes sharing one load.
/// </summary>
public interface ITandemCraneMotionSolver : ICraneMotionSolver
{
}
