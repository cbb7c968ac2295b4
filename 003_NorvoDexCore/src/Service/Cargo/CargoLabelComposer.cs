/*
 * Builds a one-line text label for a cargo from a flag set of chosen fields. Compose walks the
 * fixed render order from CargoLabelFields and passes each chosen field to FormatField. That step
 * turns text into "Label: value" and numbers into "Label: value unit", and returns null for a
 * value that is missing, blank or negative. Non-null parts are joined with single spaces. When no
 * part remains, "N/A" is returned instead of an empty string.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CargoDto;

namespace NorvoDex.Core.Service.Cargo;

public static class CargoLabelComposer
{
    public const string EmptyLabel = "N/A";

    private const string FieldSeparator = " ";
    private const string NumberFormat = "0.##";

    public static string Compose(CargoLabelData? data, CargoLabelField fields)
    {
        // A null cargo or an empty flag set gives the "N/A" label at once, without walking the
        // render order.
        if (data == null || fields == CargoLabelField.None)
        {
            return EmptyLabel;
        }

        var labelParts = new List<string>();

        // Output order comes from RenderOrder, not from the flag values, so Weight always prints
        // right after Item and before Length. A set flag that is missing from RenderOrder is never
        // printed.
        foreach (var field in CargoLabelFields.RenderOrder)
        {
            if (!fields.HasFlag(field))
            {
                continue;
            }

            var fieldLabel = FormatField(data, field);
            if (!string.IsNullOrWhiteSpace(fieldLabel))
            {
                labelParts.Add(fieldLabel);
            }
        }

        // Example: Item " Crate " and Weight 12.5 both selected gives "Item: Crate Weight: 12.5
        // t". If every selected field is empty, the result is "N/A".
        return labelParts.Count == 0 ? EmptyLabel : string.Join(FieldSeparator, labelParts);
    }

    private static string? FormatField(CargoLabelData data, CargoLabelField field)
    {
        // A field with no case here falls to null, and Compose then drops it.
        return field switch
        {
            CargoLabelField.Item => LabeledText("Item", data.Item),
            CargoLabelField.Length => Measurement("Length", data.Length, "m"),
            CargoLabelField.Width => Measurement("Width", data.Width, "m"),
            CargoLabelField.Height => Measurement("Height", data.Height, "m"),
            CargoLabelField.Area => Measurement("Area", data.Area, "m²"),
            CargoLabelField.Volume => Measurement("Volume", data.Volume, "m³"),
            CargoLabelField.Weight => Measurement("Weight", data.Weight, "t"),
            CargoLabelField.PortOfLoading => LabeledText("POL", data.PortOfLoading),
            CargoLabelField.PortOfDestination => LabeledText("POD", data.PortOfDestination),
            CargoLabelField.Reference => LabeledText("Ref", data.Reference),
            CargoLabelField.Stackable => LabeledText("Stackable", data.Stackable),
            CargoLabelField.StowageRequirement => LabeledText("SR", data.StowageRequirement),
            CargoLabelField.PressureLoad => Measurement("PL", data.PressureLoad, "mt/m²"),
            _ => null
        };
    }

    private static string? Text(string? value)
    {
        // Whitespace-only text counts as missing. Other text is trimmed, so its label never
        // carries padding.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string? LabeledText(string label, string? value)
    {
        var textValue = Text(value);
        return textValue == null ? null : $"{label}: {textValue}";
    }

    private static string? Measurement(string label, double? value, string unit)
    {
        // Null and negative numbers are dropped, but zero is kept and prints as "0 m".
        if (!value.HasValue || value.Value < 0)
        {
            return null;
        }

        // "0.##" keeps at most two decimals and drops trailing zeros, so 2.50 becomes "2.5" and
        // 3.0 becomes "3". Invariant culture always uses a dot as the decimal separator.
        var formatted = value.Value.ToString(NumberFormat, System.Globalization.CultureInfo.InvariantCulture);
        return $"{label}: {formatted} {unit}";
    }
}
