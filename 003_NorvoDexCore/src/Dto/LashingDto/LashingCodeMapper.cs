/*
 * Converts integer codes into lashing enums. Every mapping falls back to a default instead of
 * throwing on an unknown code.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public static class LashingCodeMapper
{
    /// <summary>
    /// Only 2 selects Alternative; 0, 1, 3 or any other value gives Advanced.
    /// </summary>
    public static LashingCalculationMethod ToCalculationMethod(int value)
    {
        return value == 2
            ? LashingCalculationMethod.Alternative
            : LashingCalculationMethod.Advanced;
    }

    /// <summary>
    /// 2 maps to Port and 3 to Starboard; anything else, including 1 and 0, gives None.
    /// </summary>
    public static LashingTransverseDirection ToTransverseDirection(int value)
    {
        return value switch
        {
            2 => LashingTransverseDirection.Port,
            3 => LashingTransverseDirection.Starboard,
            _ => LashingTransverseDirection.None,
        };
    }

    /// <summary>
    /// 2 maps to Forward and 3 to Aft; any other code gives None.
    /// </summary>
    public static LashingLongitudinalDirection ToLongitudinalDirection(int value)
    {
        return value switch
        {
            2 => LashingLongitudinalDirection.Forward,
            3 => LashingLongitudinalDirection.Aft,
            _ => LashingLongitudinalDirection.None,
        };
    }
}
