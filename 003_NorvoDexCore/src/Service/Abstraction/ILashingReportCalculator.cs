/*
 * Turns a lashing report input into a lashing snapshot.
 */
using NorvoDex.Core.Dto.LashingDto;

namespace NorvoDex.Core.Service.Abstraction;

public interface ILashingReportCalculator
{
    LashingSnapshot Calculate(LashingReportInput input);
}
