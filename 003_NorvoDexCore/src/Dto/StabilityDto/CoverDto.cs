/*
 * The position and orientation of one cover, with its coordinates converted from millimetres in
 * the constructor.
 */
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Dto.StabilityDto;

public class CoverDto
{
    public string Id  { get; set; }
    public double Lcg { get; set; }
    public double Tcg { get; set; }
    public double Vcg { get; set; }
    public CoverOrientation Orientation { get; set; }
    /// <summary>
    /// Only the three coordinates go through MillimetersToMeters; the id and orientation are stored
    /// unchanged.
    /// </summary>
    public CoverDto(string   id, double lcg, double tcg, double vcg, CoverOrientation orientation)
    {
        Id     = id;
        Lcg    = MathUtils.MillimetersToMeters(lcg);
        Tcg    = MathUtils.MillimetersToMeters(tcg);
        Vcg    = MathUtils.MillimetersToMeters(vcg);
        Orientation = orientation;
    }

    /// <summary>
    /// Returns a comma-separated string of the id, the converted coordinates and the orientation.
    /// </summary>
    public override string ToString()
    {
        return $"{Id}, {Lcg}, {Tcg}, {Vcg}, {Orientation}";
    }
}
