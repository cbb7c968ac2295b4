using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CargoDto;
using System;
using System.Collections.Generic;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Two overloads cover the whole document or only the listed ids. Cargos with incomplete text data
/// are skipped and listed in the result.
/// </summary>
public interface ICargoLabelService
{
    /// <summary>
    /// Updates text dots on every valid cargo in the document.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="fields">The cargo text fields to update on dots.</param>
    /// <param name="redraw">
    /// If true, redraws viewports after updating the dots.
    /// </param>
    /// <returns>
    /// The inclusive update result and the cargo objects skipped for
    /// incomplete text data.
    /// </returns>
    CargoLabelUpdateResult UpdateLabels(
        RhinoDoc doc,
        CargoLabelField fields,
        bool redraw = false);

    /// <summary>
    /// Updates text dots on the provided cargo objects.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="cargoIds">The cargo object ids to update.</param>
    /// <param name="fields">The cargo text fields to update on dots.</param>
    /// <param name="redraw">
    /// If true, redraws viewports after updating the dots.
    /// </param>
    /// <returns>
    /// The inclusive update result and the cargo objects skipped for
    /// incomplete text data.
    /// </returns>
    CargoLabelUpdateResult UpdateLabels(
        RhinoDoc doc,
        IReadOnlyCollection<Guid> cargoIds,
        CargoLabelField fields,
        bool redraw = false);
}
