using NorvoDex.Core.Models.Cargo;
using Rhino;
using Rhino.Commands;
using System;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Flow: select a valid lashed cargo, create its layout, then store or refresh the layout data by
/// cargo id. Every step reports a Rhino command Result.
/// </summary>
public interface ICargoLashingLayoutService
{
    /// <summary>
    /// Prompts for and returns a valid lashing-layout cargo.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="specialCargo">The selected cargo when validation succeeds.</param>
    /// <returns>Success on selection; Cancel when the user exits prompting.</returns>
    Result SelectValidLashedCargo(RhinoDoc doc, out SpecialCargo specialCargo);

    /// <summary>
    /// Creates the elevation views and layout placements for one cargo.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="cargo">The cargo resulting from a selection command.</param>
    /// <returns>The command result for the layout attempt.</returns>
    Result CreateLayout(RhinoDoc doc, Guid cargo);
    /// <summary>
    /// Writes the lashing layout user text.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="cargoId">The cargo whose stored layout is updated.</param>
    /// <param name="layoutDataDictionary">Key-value pairs to store.</param>
    /// <returns>The command result for the update.</returns>
    Result UpdateLayoutData(RhinoDoc doc, Guid cargoId, IReadOnlyDictionary<string, string> layoutDataDictionary);
    /// <summary>
    /// Takes the same cargo id as UpdateLayoutData and returns a command result.
    /// </summary>
    Result RefreshLayoutViews(RhinoDoc doc, Guid cargoId);
}
