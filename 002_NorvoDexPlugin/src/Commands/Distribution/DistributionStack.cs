/*
 * Rhino command that collects cargo or cover blocks carrying a mass key and asks the cargo
 * transformation service to distribute them as a stack. It uses the selection overload that also
 * reports whether the objects were already selected before the command started, and it passes that
 * flag on to the service.
 */
using System;
using NorvoDex.Plugin.Services;
using Rhino;
using Rhino.Commands;
using NorvoDex.Rhino.Utils.SelectionUtils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Core.Constants;

namespace NorvoDex.Plugin.Commands.Distribution;

public class DistributionStack : Command
{
    private readonly Lazy<ICargoTransformationService> _cargoTransformationService;
    private readonly Lazy<ISelectionService> _selectionService;

    /// <summary>
    /// Resolution of both services waits until their Value is first read.
    /// </summary>
    public DistributionStack()
        : this(ServiceLocator.LazyGet<ICargoTransformationService>(),
            ServiceLocator.LazyGet<ISelectionService>())
    {
    }

    /// <summary>
    /// Both arguments are required; this constructor throws on null and then records itself as
    /// Instance.
    /// </summary>
    internal DistributionStack(
        Lazy<ICargoTransformationService> cargoTransformationService,
        Lazy<ISelectionService> selectionService)
    {
        _cargoTransformationService = cargoTransformationService ?? throw new ArgumentNullException(nameof(cargoTransformationService));
        _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
        Instance = this;
    }

    public static DistributionStack Instance { get; private set; } = null!;

    public override string EnglishName => "br_DistributionStack";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The extra out value, isPreSelected, tells the service whether the user picked the
        // objects at the prompt or had them selected beforehand.
        var getSelectionResult = _selectionService.Value.GetBlocksWithAnyUserTextKey(
            doc,
            BlockSelectionUtils.AnyMassBlockKeys,
            SearchScope.InstanceOnly,
            out var masses,
            out var isPreSelected,
            "Please select cargo/cover");

        if (getSelectionResult != Result.Success)
            return getSelectionResult;

        // A stack needs at least two blocks, so one block or none gives Cancel.
        if (masses is null || masses.Count < 2)
            return Result.Cancel;

        // The pre-selection flag is forwarded as is.
        _cargoTransformationService.Value.DistributeStack(doc, masses, isPreSelected);

        return Result.Success;
    }
}
