/*
 * Carries one cargo's name, mass, centre of gravity coordinates, box dimensions and CogL, CogB and
 * CogH values, with every length stored in metres.
 */
using NorvoDex.Core.Utils;
namespace NorvoDex.Core.Dto.StabilityDto;

public class CargoDto
{
    public string Name { get; set; }
    public double Mass { get; set; }
    public double Lcg { get; set; }
    public double Tcg { get; set; }
    public double Vcg { get; set; }
    public double Length { get; set; }
    public double Breadth { get; set; }
    public double Height { get; set; }
    public double CogL { get; set; }
    public double CogB { get; set; }
    public double CogH { get; set; }
    /// <summary>
    /// Every length argument passes through MillimetersToMeters before it is stored, while name and
    /// mass are stored unchanged. Callers must therefore pass millimetres. Setting a property later
    /// bypasses this conversion, so the value assigned must already be in metres.
    /// </summary>
    public CargoDto(string name, double mass, double lcg, double tcg, double vcg, double length, double breadth, double height,
                    double cogL, double cogB, double cogH)
    {
        Name = name;
        Mass = mass;
        Lcg = MathUtils.MillimetersToMeters(lcg);
        Tcg = MathUtils.MillimetersToMeters(tcg);
        Vcg = MathUtils.MillimetersToMeters(vcg);
        Length = MathUtils.MillimetersToMeters(length);
        Breadth = MathUtils.MillimetersToMeters(breadth);
        Height = MathUtils.MillimetersToMeters(height);
        CogL = MathUtils.MillimetersToMeters(cogL);
        CogB = MathUtils.MillimetersToMeters(cogB);
        CogH = MathUtils.MillimetersToMeters(cogH);
    }
}
