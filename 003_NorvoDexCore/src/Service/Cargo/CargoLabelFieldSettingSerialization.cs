/*
 * Stores a label field selection as its integer value in invariant culture and reads it back. The
 * field set falls back to Item alone when the stored text is null, cannot be parsed or is
 * negative.
 */
using System.Globalization;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Service.Cargo;

public static class CargoLabelFieldSettingSerialization
{
    public const CargoLabelField DefaultFields = CargoLabelField.Item;

    public static string Serialize(CargoLabelField fields)
    {
        return ((int)fields).ToString(CultureInfo.InvariantCulture);
    }

    public static CargoLabelField Deserialize(string? storedValue)
    {
        // Null is replaced by an empty string so that the parse fails and the default is returned.
        // A non-negative integer is cast straight to the flag enum, bits included.
        return !ParseUtils.TryParseIntInvariant(
                   storedValue ?? string.Empty,
                   out var rawFields,
                   NumberStyles.Integer)
               || rawFields < 0
            ? DefaultFields
            : (CargoLabelField)rawFields;
    }
}
