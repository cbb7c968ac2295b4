using NorvoDex.Core.Dto.CraneDto;

namespace NorvoDex.Core.Service.Abstraction;

/// <summary>
/// Computes rigging geometry for one lift.
/// </summary>
public interface IRiggingGeometryCalculator
{
    /// <summary>
    /// Resolves the full physical rigging geometry for one cargo using the
    /// supplied crane mode, lifting points, hook-top geometry and sling count.
    /// </summary>
    RiggingGeometryResult Calculate(RiggingGeometryInput input);
}
