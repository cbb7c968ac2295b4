/*
 * Pairs a row label with one value for the Advanced method and one for the Alternative method.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class CapacityBreakdownRow
{
    public string Label { get; set; } = string.Empty;

    public double Advanced { get; set; }

    public double Alternative { get; set; }
}
