/*
 * Rhino command that lets the user select blocks carrying any mass user-text key and passes them
 * to MoveCargoUp on the cargo transformation service. It mirrors the downward command, and its
 * services are resolved only when first used.
 */
using System;
using NorvoDex.Plugin.Services;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using NorvoDex.Rhino.Utils.SelectionUtils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Core.Constants;

namespace NorvoDex.Plugin.Commands.Distribution;

public class CargoUp : Command
{
    private readonly Lazy<ICargoTransformationService> _cargoTransformationService;
    private readonly Lazy<ISelectionService> _selectionService;

    /// <summary>
    /// Lazy lookups delay ServiceLocator resolution until RunCommand reads Value.
    /// </summary>
    public CargoUp()
        : this(ServiceLocator.LazyGet<ICargoTransformationService>(),
            ServiceLocator.LazyGet<ISelectionService>())
    {
    }

    /// <summary>
    /// Both Lazy arguments are required; null throws ArgumentNullException.
    /// </summary>
    internal CargoUp(
        Lazy<ICargoTransformationService> cargoTransformationService,
        Lazy<ISelectionService> selectionService)
    {
        _cargoTransformationService = cargoTransformationService ?? throw new ArgumentNullException(nameof(cargoTransformationService));
        _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
        // The static Instance is overwritten by each construction.
        Instance = this;
    }

    public static CargoUp Instance { get; private set; } = null!;

    public override string EnglishName => "br_CargoUp";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var getSelectionResult = _selectionService.Value.GetBlocksWithAnyUserTextKey(
            doc,
            BlockSelectionUtils.AnyMassBlockKeys,
            SearchScope.InstanceOnly,
            out var masses,
            "Please select Cargo");

        // Any non-success result from the prompt, such as the user pressing Escape, is returned as
        // it is.
        if (getSelectionResult != Result.Success)
            return getSelectionResult;

        // At least one selected block is needed before anything is moved.
        if (masses is null || masses.Count <= 0)
            return Result.Cancel;

        _cargoTransformationService.Value.MoveCargoUp(doc, masses);

        return Result.Success;
    }
}
