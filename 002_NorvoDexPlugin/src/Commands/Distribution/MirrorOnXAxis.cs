/*
 * Rhino command that selects mass-keyed cargo or cover blocks and calls MirrorOnAxis with the flag
 * set to true. Its Y-axis counterpart calls the same method with false, and the two commands share
 * every other step. The services come from the ServiceLocator lazily, on first use.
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

public class MirrorOnXAxis : Command
{
    private readonly Lazy<ICargoTransformationService> _cargoTransformationService;
    private readonly Lazy<ISelectionService> _selectionService;

    /// <summary>
    /// No service is resolved here; the Lazy wrappers defer that work.
    /// </summary>
    public MirrorOnXAxis()
        : this(ServiceLocator.LazyGet<ICargoTransformationService>(),
            ServiceLocator.LazyGet<ISelectionService>())
    {
    }

    /// <summary>
    /// Null Lazy arguments throw; on success the object is stored as Instance.
    /// </summary>
    internal MirrorOnXAxis(
        Lazy<ICargoTransformationService> cargoTransformationService,
        Lazy<ISelectionService> selectionService)
    {
        _cargoTransformationService = cargoTransformationService ?? throw new ArgumentNullException(nameof(cargoTransformationService));
        _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
        Instance = this;
    }

    public static MirrorOnXAxis Instance { get; private set; } = null!;

    public override string EnglishName => "br_MirrorOnXAxis";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var getSelectionResult = _selectionService.Value.GetBlocksWithAnyUserTextKey(
            doc,
            BlockSelectionUtils.AnyMassBlockKeys,
            SearchScope.InstanceOnly,
            out var masses,
            "Please select cargo/cover");

        // Selection outcomes other than Success end the command with that same result.
        if (getSelectionResult != Result.Success)
            return getSelectionResult;

        // Mirroring is refused for fewer than two blocks; for example, one selected block returns
        // Cancel.
        if (masses is null || masses.Count < 2)
            return Result.Cancel;

        // true chooses the X-axis variant of MirrorOnAxis.
        _cargoTransformationService.Value.MirrorOnAxis(doc, masses, true);

        return Result.Success;
    }
}
