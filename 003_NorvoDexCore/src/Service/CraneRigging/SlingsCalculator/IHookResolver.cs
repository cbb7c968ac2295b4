using NorvoDex.Core.Dto.CraneDto;
using Rhino.Geometry;
 
namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator;
 
/// <summary>
/// Resolves hook placements, top-sling geometry, and top-sling length detail for a given context.
/// SRP: owns no rigging behavior — each concern lives in a service class.
/// </summary>
internal interface IHookResolver
{
    /// <summary>
    /// One placement per hook.
    /// </summary>
    IReadOnlyList<HookPlacement> Resolve(HookResolveContext context);
 
    /// <summary>
    /// Top slings and their lengths are built from hooks already resolved for the same context.
    /// </summary>
    IReadOnlyList<Line> BuildTopSlings(
        HookResolveContext context,
        IReadOnlyList<HookPlacement> hooks);
 
    IReadOnlyList<SlingLengthDetail> BuildTopSlingLengths(
        HookResolveContext context,
        IReadOnlyList<HookPlacement> hooks);
}
