using NorvoDex.Core.Dto.CraneDto.SlingForceDto;

namespace NorvoDex.Core.Service.Abstraction;

/// <summary>
/// Solver for the tension in each sling leg.
/// </summary>
public interface ISlingForceCalculator
{
    /// <summary>
    /// Calculates per-leg sling tensions for the given input.
    /// Returns a failure result with a clear error if the sling set does not
    /// span all three coordinate axes.
    /// </summary>
    SlingForceCalculationResult Calculate(SlingForceInput input);
}
