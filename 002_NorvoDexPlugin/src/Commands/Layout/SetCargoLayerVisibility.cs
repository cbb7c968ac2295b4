/*
 * Rhino command that asks the cargo layer visibility service to apply its settings to the stowage
 * layout of the document.
 */
using System;
using System.Collections.Immutable;
using NorvoDex.Plugin.Services;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Plugin.Commands.Layout;

public sealed class SetCargoLayerVisibility : Command
{
    private readonly Lazy<ICargoLayerVisibilityService> _cargoLayerVisibilityService;

    public SetCargoLayerVisibility()
    {
        _cargoLayerVisibilityService = ServiceLocator.LazyGet<ICargoLayerVisibilityService>();
    }

    public override string EnglishName => "br_SetCargoLayerVisibility";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The service's Result becomes the command's result unchanged; no exception handling is
        // added here.
        return _cargoLayerVisibilityService.Value.ApplyToStowageLayout(doc);
    }
}
