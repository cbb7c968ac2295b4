/*
 * Immutable holder of optional cargo length, width and height. If any of them is null,
 * ApplyCargoInstanceAttributes writes nothing.
 */
namespace NorvoDex.Rhino.Utils.CargoUtils;

public sealed class CargoInstanceDimensions
{
    public CargoInstanceDimensions(double? length, double? width, double? height)
    {
        Length = length;
        Width = width;
        Height = height;
    }
    public double? Length { get; }

    public double? Width { get; }

    public double? Height { get; }
}
