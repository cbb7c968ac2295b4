/*
 * Refit HTTP contract for reading tank states per ship and posting stowage plans.
 */
using NorvoDex.Core.Dto.StabilityDto;
using Refit;

namespace NorvoDex.Plugin.Clients;

public interface ILocoClientApi
{
    /// <summary>
    /// The ship identifier is sent as the query key shipImo.
    /// </summary>
    [Get("/tanks")]
    Task<List<TankStateDto>> GetTanksStateAsync([AliasAs("shipImo")][Query] string shipIdentifier);

    [Post("/stowage-plan")]
    Task ImportStowagePlan([Body] StabilityRequestDto requestDto);
}
