/*
 * Case-insensitive string-to-enum parsing that returns null instead of throwing.
 */
namespace NorvoDex.Core.Constants;

public static class EnumParser
{
    public static T? Parse<T>(string value) where T : struct, Enum
    {
        // `Enum.TryParse` also accepts numeric strings, so "7" parses even when no member has that
        // value.
        if (Enum.TryParse<T>(value, ignoreCase: true, out var enumValue))
            return enumValue;
        return null;
    }
}
