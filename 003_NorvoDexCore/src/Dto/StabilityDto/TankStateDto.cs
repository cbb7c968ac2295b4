/*
 * The state of one tank: its identifier, volume and density, and the FixFsm flag.
 */
namespace NorvoDex.Core.Dto.StabilityDto;

public class TankStateDto
{
    public string Identifier { get; set; }
    public double Volume     { get; set; }
    public double Density    { get; set; }
    public bool   FixFsm     { get; set; }

    public TankStateDto(string identifier, double volume, double density, bool fixFsm)
    {
        Identifier = identifier;
        Volume = volume;
        Density = density;
        FixFsm = fixFsm;
    }

    /// <summary>
    /// The parameterless constructor leaves Identifier null, the numbers at zero and FixFsm false,
    /// so values can be set after creation.
    /// </summary>
    public TankStateDto()
    {
    }
}
