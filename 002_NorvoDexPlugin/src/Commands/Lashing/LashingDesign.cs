/*
 * Rhino command that opens one modeless lashing design window for a selection of cargo blocks that
 * share the same cargo type. RunCommand first reuses any window that is still visible. Otherwise
 * SelectCargo prompts for the blocks, keeps those that the cargo service accepts as valid cargo,
 * and checks that exactly one cargo type is present. CreateDesignView then builds the view and
 * view model that match that type. A static field tracks the open window so that a second run
 * brings it to the front instead of opening another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NorvoDex.Core.Constants;
using NorvoDex.Plugin.Services;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using NorvoDex.Plugin.UI.ViewModels;
using NorvoDex.Plugin.UI.Views;

namespace NorvoDex.Plugin.Commands.Lashing;

public sealed class LashingDesign : Command
{
    /// <summary>
    /// Static, so the open window is shared by all instances of this command; it is cleared when
    /// the window closes.
    /// </summary>
    private static Window? _activeView;
    private readonly Lazy<ICargoService> _cargoService;
    private readonly Lazy<IStandardLashingService> _standardLashingService;
    private readonly Lazy<ITowerLashingService> _towerLashingService;
    private readonly Lazy<ISelectionService> _selectionService;

    public LashingDesign()
    {
        // Each of the four services is resolved only on first use, whether through an explicit
        // Lazy or through LazyGet.
        _cargoService = new Lazy<ICargoService>(() => ServiceLocator.Get<ICargoService>());
        _standardLashingService = ServiceLocator.LazyGet<IStandardLashingService>();
        _towerLashingService = ServiceLocator.LazyGet<ITowerLashingService>();
        _selectionService = new Lazy<ISelectionService>(() => ServiceLocator.Get<ISelectionService>());
    }

    public override string EnglishName => "br_LashingDesign";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Reusing the visible window keeps a second run from opening a second design window.
        if (_activeView is { IsVisible: true })
        {
            _activeView.Activate();
            return Result.Success;
        }

        // SelectCargo returns its reason for stopping, and that result is passed through
        // unchanged.
        var result = SelectCargo(doc, out var selectedCargoIds, out var selectedCargoType);
        if (result != Result.Success)
            return result;

        var view = CreateDesignView(doc, selectedCargoType, selectedCargoIds);
        if (view is null)
        {
            // Reached for cargo types other than Standard and TowerSection; the command returns
            // Nothing, not Failure.
            RhinoApp.WriteLine($"Lashing design for cargo type '{selectedCargoType}' is not configured.");
            return Result.Nothing;
        }

        // Clearing the field on Closed lets the next run create a fresh window.
        view.Closed += (_, _) => _activeView = null;
        // The window is positioned before Show, so it first appears on the screen under the mouse.
        DialogPositionService.Prepare(view, DialogPlacement.CenterOnMouseScreen);
        _activeView = view;
        // Show is modeless and returns at once; the window stays open after RunCommand has
        // returned.
        view.Show();

        return Result.Success;
    }

    private Window? CreateDesignView(
        RhinoDoc doc,
        CargoType cargoType,
        IReadOnlyList<Guid> selectedCargoIds)
    {
        // Only Standard and TowerSection have a design view; every other type falls through to null.
        return cargoType switch
        {
            CargoType.Standard => new StandardCargoLashingDesignView(
                new StandardCargoLashingDesignViewModel(doc, selectedCargoIds, _standardLashingService.Value)),

            CargoType.TowerSection => new TowerSectionLashingDesignView(
                new TowerSectionLashingDesignViewModel(doc, selectedCargoIds, _towerLashingService.Value)),

            _ => null
        };
    }

    private Result SelectCargo(
        RhinoDoc doc,
        out IReadOnlyList<Guid> selectedCargoIds,
        out CargoType selectedCargoType)
    {
        // The out values are set first so that every early return leaves an empty list and the
        // Standard type.
        selectedCargoIds = new List<Guid>();
        selectedCargoType = CargoType.Standard;

        // The prompt accepts block instances that carry any of the cargo user-text keys.
        var selectionResult = _selectionService.Value.GetBlocksWithAnyUserTextKey(
            doc,
            BlockSelectionUtils.CargoKeys,
            SearchScope.InstanceOnly,
            out var selection,
            "Please select cargo(s) of a same type for lashing design");

        if (selectionResult != Result.Success)
            return selectionResult;

        // A null or empty selection gives Cancel.
        if (selection is null || selection.Count < 1)
            return Result.Cancel;

        // References that do not resolve to an InstanceObject are dropped, and IsValidCargo is
        // checked before GetCargo is called for each instance.
        var cargos = selection
            .Select(selection => selection.Object())
            .OfType<InstanceObject>()
            .Where(instance => _cargoService.Value.IsValidCargo(doc, instance))
            .Select(instance => _cargoService.Value.GetCargo(doc, instance))
            .ToList();

        // The selection had objects, but none of them passed as valid cargo.
        if (cargos.Count == 0)
        {
            RhinoApp.WriteLine("Please select cargo objects for lashing design.");
            return Result.Nothing;
        }

        var distinctTypes = cargos
            .Select(cargo => cargo.CargoType)
            .Distinct()
            .ToList();

        // Mixed types are refused, since one design window handles just one type; for example,
        // Standard plus TowerSection gives 2 distinct types.
        if (distinctTypes.Count != 1)
        {
            RhinoApp.WriteLine("Please select cargo objects of the same type for lashing design.");
            return Result.Nothing;
        }

        // The type comes from the single distinct value, for example TowerSection when every valid
        // cargo is a tower section.
        selectedCargoType = distinctTypes[0];
        // The ids come from the cargo models, not from the raw selection, so rejected objects are
        // left out.
        selectedCargoIds = cargos.Select(cargo => cargo.Id).ToList();

        return Result.Success;
    }
}
