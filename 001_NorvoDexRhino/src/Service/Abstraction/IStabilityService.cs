using System.Collections.Generic;
using NorvoDex.Core.Dto.StabilityDto;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Service responsible for stability operations including stowage plan preparation,
/// stability calculation results processing, and Rhino document updates.
/// </summary>
public interface IStabilityService
{
    /// <summary>
    /// Gets the ship stowage plan in the expected request format.
    /// </summary>
    /// <param name="doc">The Rhino document to get the stowage plan from</param>
    /// <returns>StabilityRequestDto containing the stowage plan</returns>
    StabilityRequestDto GetShipStowagePlan(RhinoDoc doc);

    /// <summary>
    /// Gets the base URL from project setting for API calls.
    /// </summary>
    /// <param name="doc">The Rhino document to get the base URL from</param>
    /// <returns>Base URL string for API calls</returns>
    string GetBaseUrl(RhinoDoc doc);

    /// <summary>
    /// Saves the provided tank states to the item blocks in the document.
    /// </summary>
    /// <param name="doc">The Rhino document to save tank states to</param>
    /// <param name="tankStates">List of tank states to save</param>
    void SaveTankStates(RhinoDoc doc, IReadOnlyList<TankStateDto> tankStates);
}
