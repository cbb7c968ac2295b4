/*
 * Calculation methods numbered from 1; zero matches no member.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public enum LashingCalculationMethod
{
    Advanced = 1,
    Alternative = 2
}
