/*
 * Lashing directions numbered from 1, so zero matches no member.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public enum LashingAdvancedDirection
{
    None = 1,
    Port = 2,
    Starboard = 3,
    Forward = 4,
    Aft = 5
}
