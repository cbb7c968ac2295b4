/*
 * Computes a visibility line result from its input.
 */
using NorvoDex.Core.Dto.VisibilityLine;

namespace NorvoDex.Core.Service.Abstraction;

public interface IVisibilityLineCalculator
{
    VisibilityLineCalculationResult Calculate(VisibilityLineCalculationInput input);
}
