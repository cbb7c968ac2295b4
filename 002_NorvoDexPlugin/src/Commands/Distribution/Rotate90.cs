/*
 * Rhino command that has the user select mass-keyed cargo or cover blocks and calls Rotate90 on
 * the cargo transformation service for them. Its services are fetched lazily from the
 * ServiceLocator, and construction records the object as Instance.
 */
using System;
using NorvoDex.Plugin.Services;
using Rhino;
using Rhino.Commands;
using NorvoDex.Rhino.Utils.SelectionUtils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Core.Constants;

namespace NorvoDex.Plugin.Commands.Distribution;

public class Rotate90 : Command
{
    private readonly Lazy<ICargoTransformationService> _cargoTransformationService;
    private readonly Lazy<ISelectionService> _selectionService;

    /// <summary>
    /// The services are not resolved until the first RunCommand.
    /// </summary>
    public Rotate90()
        : this(ServiceLocator.LazyGet<ICargoTransformationService>(),
            ServiceLocator.LazyGet<ISelectionService>())
    {
    }

    /// <summary>
    /// A null dependency throws here.
    /// </summary>
    internal Rotate90(
        Lazy<ICargoTransformationService> cargoTransformationService,
        Lazy<ISelectionService> selectionService)
    {
        _cargoTransformationService = cargoTransformationService ?? throw new ArgumentNullException(nameof(cargoTransformationService));
        _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
        Instance = this;
    }

    public static Rotate90 Instance { get; private set; } = null!;

    public override string EnglishName => "br_Rotate90";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var getSelectionResult = _selectionService.Value.GetBlocksWithAnyUserTextKey(
            doc,
            BlockSelectionUtils.AnyMassBlockKeys,
            SearchScope.InstanceOnly,
            out var masses,
            "Please select cargo/cover");

        // The prompt's own non-success result is the command's result.
        if (getSelectionResult != Result.Success)
            return getSelectionResult;

        // Unlike the mirror and stack commands, a single block is enough; only an empty or null
        // selection cancels.
        if (masses is null || masses.Count <= 0)
            return Result.Cancel;

        // All selected blocks are handed over in one call.
        _cargoTransformationService.Value.Rotate90(doc, masses);

        return Result.Success;
    }
}
