/*
 * Groups the covers, cargos and tanks of one stability request with an optional ship identifier.
 */
namespace NorvoDex.Core.Dto.StabilityDto;

public class StabilityRequestDto
{
    /// <summary>
    /// The vesselType argument is stored in ShipImo. The lists are kept as the same references that
    /// were passed in, not copied.
    /// </summary>
    public StabilityRequestDto(string? vesselType, List<CoverDto> covers, List<CargoDto> cargos, List<TankStateDto> tanks)
    {
        ShipImo = vesselType;
        Covers = covers;
        Cargos = cargos;
        Tanks = tanks;
    }
    public string? ShipImo { get; set; }
    public List<CoverDto> Covers { get; set; }
    public List<CargoDto> Cargos { get; set; }
    public List<TankStateDto> Tanks { get; set; }
}
