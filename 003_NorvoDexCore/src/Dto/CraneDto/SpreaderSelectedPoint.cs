/*
 * One chosen spreader point, given by its X position in millimetres.
 */
namespace NorvoDex.Core.Dto.CraneDto;

public sealed class SpreaderSelectedPoint
{
    public double XMm { get; set; }
}
