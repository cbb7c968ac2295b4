/*
 * Fore-aft lashing direction numbered from 1; zero matches no member.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public enum LashingLongitudinalDirection
{
    None = 1,
    Forward = 2,
    Aft = 3
}
