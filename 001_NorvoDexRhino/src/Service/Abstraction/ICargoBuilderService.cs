using NorvoDex.Core.Dto.CargoDto;
using Rhino;
using Rhino.Geometry;
using System;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Creates and updates cargo objects in the active Rhino document.
/// </summary>
public interface ICargoBuilderService
{
    /// <summary>
    /// Creates a new cargo instance in the document.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="cargoDto">The cargo definition and placement data.</param>
    /// <param name="instanceTransform">
    /// Optional outer transform applied to the created instance before bakes.
    /// </param>
    /// <param name="redraw">
    /// If true, redraws viewports after creation.
    /// </param>
    /// <returns>
    /// True on success, the created cargo instance id, and an optional message.
    /// </returns>
    (bool, Guid, string) Create(RhinoDoc doc, CargoCreateUpdateDto cargoDto, Transform instanceTransform, bool redraw = false);

    /// <summary>
    /// Updates an existing cargo object in the document.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="cargoId">The cargo object id to update.</param>
    /// <param name="cargoDto">The replacement cargo data.</param>
    /// <param name="isRedraw">
    /// If true, redraws viewports after update.
    /// </param>
    /// <returns>
    /// True on success and an optional message.
    /// </returns>
    (bool, string) Update(RhinoDoc doc, Guid cargoId, CargoCreateUpdateDto cargoDto, bool isRedraw = false);
}
