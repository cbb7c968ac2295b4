/*
 * Holds what one crane rigging workflow run needs: the Rhino document, the cargo and crane ids,
 * the rigging input, the layer context and the services. It also holds a key/value store that
 * steps use to hand results to later steps through SetState and TryGetState, so step order decides
 * which keys exist. For example, the geometry step stores "RiggingGeometryResult", which the hook
 * adjustment step requires.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Workflows.CraneRigging;

/// <summary>
/// Shared context for crane rigging workflow execution.
/// </summary>
public sealed class CraneRiggingWorkflowContext
{
    /// <summary>
    /// Keys ignore case, so "SheavePoints" and "sheavepoints" are the same entry, and a later
    /// SetState with either spelling replaces the value.
    /// </summary>
    private readonly Dictionary<string, object> _state = new(StringComparer.OrdinalIgnoreCase);

    public CraneRiggingWorkflowContext(
        RhinoDoc doc,
        Guid cargoId,
        IReadOnlyList<int> craneIds,
        CargoType cargoType,
        RiggingInput input,
        RiggingContext layerContext,
        ICargoService cargoService,
        ICraneInfoService craneInfoService,
        ICraneOperationService craneOperationService,
        ICargoLiftingPointService liftingPointService,
        ISpreaderLiftingPointService spreaderLiftingPointService)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // An empty list is rejected as well as null because CraneId reads the first element;
        // cargoId and cargoType are not checked.
        if (craneIds is null || craneIds.Count == 0)
            throw new ArgumentException("At least one crane id is required.", nameof(craneIds));

        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(layerContext);
        ArgumentNullException.ThrowIfNull(cargoService);
        ArgumentNullException.ThrowIfNull(craneInfoService);
        ArgumentNullException.ThrowIfNull(craneOperationService);
        ArgumentNullException.ThrowIfNull(liftingPointService);
        ArgumentNullException.ThrowIfNull(spreaderLiftingPointService);

        Doc = doc;
        CargoId = cargoId;
        CraneIds = craneIds;
        // For crane ids [7, 9], CraneId is 7; steps that handle several cranes iterate CraneIds
        // instead.
        CraneId = craneIds[0];
        CargoType = cargoType;
        Input = input;
        LayerContext = layerContext;
        CargoService = cargoService;
        CraneInfoService = craneInfoService;
        CraneOperationService = craneOperationService;
        LiftingPointService = liftingPointService;
        SpreaderLiftingPointService = spreaderLiftingPointService;
    }
    public RhinoDoc Doc { get; }
    public Guid CargoId { get; }
    public IReadOnlyList<int> CraneIds { get; }
    public int CraneId { get; }
    public CargoType CargoType { get; }
    public RiggingInput Input { get; }
    public RiggingContext LayerContext { get; }
    public ICargoService CargoService { get; }
    public ICraneInfoService CraneInfoService { get; }
    public ICraneOperationService CraneOperationService { get; }
    public ICargoLiftingPointService LiftingPointService { get; }
    public ISpreaderLiftingPointService SpreaderLiftingPointService { get; }

    /// <summary>
    /// Returns null when the id is missing, resolves to a non-instance object, or points to a
    /// deleted instance.
    /// </summary>
    public InstanceObject? ValidateTargetInstance()
    {
        if (Doc.Objects.FindId(CargoId) is InstanceObject obj && !obj.IsDeleted)
            return obj;
        return null;
    }
    public void SetState(string key, object value)
    {
        // Blank or whitespace keys are dropped without error, so nothing is stored.
        if (string.IsNullOrWhiteSpace(key))
            return;

        _state[key] = value;
    }

    public bool TryGetState<T>(string key, out T value)
    {
        value = default!;
        if (string.IsNullOrWhiteSpace(key))
            return false;

        if (!_state.TryGetValue(key, out var raw))
            return false;

        // A value of another type, or a stored null, fails this match, and the method returns
        // false with value left at its default.
        if (raw is T typed)
        {
            value = typed;
            return true;
        }

        return false;
    }
}
