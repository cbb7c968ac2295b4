/*
 * Port-starboard lashing direction numbered from 1; zero matches no member.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public enum LashingTransverseDirection
{
    None = 1,
    Port = 2,
    Starboard = 3
}
