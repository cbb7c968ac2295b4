/*
 * Holds one labelled row of a table with eleven nullable columns, L0 through L100, plus a
 * longitudinal acceleration value. FromValues fills the columns from a list by position and leaves
 * a column null when the list is too short to reach it.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class AccelerationTableRow
{
    public string RowLabel { get; set; } = string.Empty;

    public double? L0 { get; set; }

    public double? L10 { get; set; }

    public double? L20 { get; set; }

    public double? L30 { get; set; }

    public double? L40 { get; set; }

    public double? L50 { get; set; }

    public double? L60 { get; set; }

    public double? L70 { get; set; }

    public double? L80 { get; set; }

    public double? L90 { get; set; }

    public double? L100 { get; set; }

    public double? LongitudinalAcceleration { get; set; }

    /// <summary>
    /// Maps values[0] to L0, values[1] to L10 and so on up to values[10] to L100, and ignores
    /// entries past index 10. For example, a list of 4 values fills L0 to L30 and leaves L40
    /// through L100 null.
    /// </summary>
    public static AccelerationTableRow FromValues(string rowLabel, IReadOnlyList<double> values, double? longitudinalAcceleration)
    {
        return new AccelerationTableRow
        {
            RowLabel = rowLabel,
            L0 = GetValue(values, 0),
            L10 = GetValue(values, 1),
            L20 = GetValue(values, 2),
            L30 = GetValue(values, 3),
            L40 = GetValue(values, 4),
            L50 = GetValue(values, 5),
            L60 = GetValue(values, 6),
            L70 = GetValue(values, 7),
            L80 = GetValue(values, 8),
            L90 = GetValue(values, 9),
            L100 = GetValue(values, 10),
            LongitudinalAcceleration = longitudinalAcceleration
        };
    }

    /// <summary>
    /// Returns null instead of throwing when the list is null or the index falls outside it, so
    /// short input gives empty cells rather than an exception.
    /// </summary>
    private static double? GetValue(IReadOnlyList<double>? values, int index)
    {
        if (values == null || index < 0 || index >= values.Count)
            return null;

        return values[index];
    }
}
