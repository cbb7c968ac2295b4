/*
 * One layout's identifier and name, with its width and height in millimetres.
 */
namespace NorvoDex.Core.Dto.LayoutPrintDto;

public sealed class LayoutPrintInfo
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public double WidthMillimeters { get; set; }

    public double HeightMillimeters { get; set; }
}
