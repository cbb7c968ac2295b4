/*
 * Pairs a sling role with its computed length and the length that was entered.
 */
namespace NorvoDex.Core.Dto.CraneDto;

public sealed class SlingLengthDetail
{
    public SlingRole Role { get; set; }
    public double LengthMm { get; set; }
    public double InputLengthMm { get; set; }
}
