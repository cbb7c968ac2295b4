/*
 * Places HEB block references inside the block definitions behind the selected standard cargo
 * instances, or removes them when the per-side quantity is zero. Execute reads the HEB option,
 * quantity and direction from the workflow context and checks the quantity range. For an insert it
 * also resolves the HEB block definition and its bounding box. Either the apply path or the clear
 * path then visits each distinct cargo definition once. Positions come from
 * StandardCargoHebPlacementCalculator, and CreateHebBlockTransform moves the HEB box center onto
 * each position, rotating about Z when there is a yaw. TryReplaceDefinitionGeometry drops this
 * step's HEB references for the same direction, or those with no direction tag, and appends the
 * new ones, so a rerun replaces earlier HEBs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Service.Lashing;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.CargoUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps;

internal sealed class StandardCargoInsertHebStep : ICargoLashingWorkflowStep
{
    /// <summary>
    /// A quantity of zero per side means clear; any other quantity must fall between
    /// MinHebCountPerSide and MaxHebCountPerSide, inclusive.
    /// </summary>
    private const int ZeroHebCountPerSide = 0;
    /// <summary>
    /// Both gaps are passed unchanged to the placement calculator, together with a trailing 0.
    /// </summary>
    private const double HebInnerGap = 50d;
    private const double HebEdgeGap = 10d;
    private const int MinHebCountPerSide = 1;
    private const int MaxHebCountPerSide = 9;

    public string Name => "InsertHebStep";

    public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
    {
        var selectedInstances = ResolveStandardCargoInstances(context);
        if (selectedInstances.Count == 0)
        {
            return CargoLashingStepResult.Fail("No standard cargo instances were selected for HEB insertion.");
        }

        // The result is ignored, so the option can be null. It is checked only in the insert
        // branch, which means a clear works without a configured HEB option.
        context.TryGetState(CargoLashingContextKeys.SelectedHebOption, out HebOptionItem selectedHebOption);
        // A missing quantity becomes 0, so an unset quantity clears instead of inserting.
        var hebCountPerSide = ResolveHebCountPerSide(context);
        // The direction is required even for a clear, because it selects which existing HEB
        // objects are removed.
        if (!TryResolveHebDirection(context, out var hebDirection, out var hebDirectionError))
        {
            return CargoLashingStepResult.Fail(hebDirectionError);
        }

        var isClearAction = hebCountPerSide == ZeroHebCountPerSide;
        // For example, 0 clears, 1 through 9 insert, and -1 or 10 fail before the document is
        // touched.
        if (!isClearAction && (hebCountPerSide < MinHebCountPerSide || hebCountPerSide > MaxHebCountPerSide))
        {
            return CargoLashingStepResult.Fail("HEB quantity invalid.");
        }

        (bool Success, string Error, int UpdatedDefinitionCount, int InsertedBlockCount) definitionsResult;

        if (isClearAction)
        {
            definitionsResult = ClearHebOnStandardCargoDefinitions(context.Doc, selectedInstances, hebDirection);
        }
        else
        {
            // Only null or empty names are rejected here; whitespace-only names are caught after
            // trimming in TryResolveHebDefinition.
            if (selectedHebOption is null || string.IsNullOrEmpty(selectedHebOption.BlockName) || string.IsNullOrEmpty(selectedHebOption.BlockFileName))
            {
                return CargoLashingStepResult.Fail("Selected HEB option is missing configuration.");
            }

            if (!TryResolveHebDefinition(context, selectedHebOption, out var hebDefinition, out var hebBox, out var error))
            {
                return CargoLashingStepResult.Fail(error);
            }

            definitionsResult = ApplyHebOnStandardCargoDefinitions(
                context.Doc,
                selectedInstances,
                context.LayerContext,
                hebDefinition,
                hebBox,
                hebCountPerSide,
                hebDirection);
        }

        // A failed definition ends the step; earlier definitions keep the geometry they were
        // given.
        if (!definitionsResult.Success)
        {
            return CargoLashingStepResult.Fail(definitionsResult.Error);
        }

        if (isClearAction)
        {
            return CargoLashingStepResult.Ok($"Cleared HEB object(s) on {definitionsResult.UpdatedDefinitionCount} standard cargo definition(s).");
        }

        return CargoLashingStepResult.Ok(
            $"Inserted {definitionsResult.InsertedBlockCount} HEB block(s) on {definitionsResult.UpdatedDefinitionCount} standard cargo definition(s).");
    }

    /// <summary>
    /// Validated targets narrowed to standard cargo and collected once, so the empty check and the
    /// later passes see the same instances.
    /// </summary>
    private static List<InstanceObject> ResolveStandardCargoInstances(CargoLashingWorkflowContext context)
    {
        return context.ValidateTargetInstances()
            .Where(item => context.CargoService.IsValidCargoByType(context.Doc, item, CargoType.Standard))
            .ToList();
    }

    private static int ResolveHebCountPerSide(CargoLashingWorkflowContext context)
    {
        return context.TryGetState(CargoLashingContextKeys.SelectedHebQuantityPerSide, out int selectedQuantity)
            ? selectedQuantity
            : ZeroHebCountPerSide;
    }

    /// <summary>
    /// The Longitudinal value is only the required initial value for the out parameter. TryGetState
    /// overwrites it, and a missing entry is an error rather than a default.
    /// </summary>
    private static bool TryResolveHebDirection(
        CargoLashingWorkflowContext context,
        out StandardCargoHebDirection hebDirection,
        out string error)
    {
        hebDirection = StandardCargoHebDirection.Longitudinal;
        error = null;

        if (!context.TryGetState(
                CargoLashingContextKeys.SelectedHebDirection,
                out hebDirection))
        {
            error = "Selected HEB direction is missing.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Trims both names before the whitespace checks, so a name of only spaces fails here. The
    /// definition itself is found or loaded by StepHelperUtils using the Lashing/Heb subfolder, the
    /// block name and the file name.
    /// </summary>
    private static bool TryResolveHebDefinition(
        CargoLashingWorkflowContext context,
        HebOptionItem selectedHebOption,
        out InstanceDefinition hebDefinition,
        out BoundingBox hebBox,
        out string error)
    {
        hebDefinition = null;
        hebBox = BoundingBox.Empty;
        error = null;

        var blockName = selectedHebOption.BlockName.Trim();
        var blockFileName = selectedHebOption.BlockFileName.Trim();
        if (string.IsNullOrWhiteSpace(blockName))
        {
            error = "HEB block name is missing.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(blockFileName))
        {
            error = "HEB block file name is missing.";
            return false;
        }

        const string subfolder = "Lashing/Heb";

        if (!StepHelperUtils.TryResolveLashingBlockDefinition(
                context.Doc,
                subfolder,
                blockName,
                blockFileName,
                context.LayerContext,
                out hebDefinition,
                out var resolveError))
        {
            error = resolveError;
            return false;
        }

        // This box is later used both to check the HEB size and as the reference whose center is
        // moved onto each placement, so an invalid box stops the insert.
        hebBox = BlockUtils.GetBoundingBoxBlockDefinition(hebDefinition, true);
        if (!hebBox.IsValid)
        {
            error = $"Invalid bounding box for HEB block '{hebDefinition.Name}'.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks the instances, rebuilding each distinct definition once. Inserted counts are summed
    /// across definitions, and the first failure returns with zero counts.
    /// </summary>
    private static (bool Success, string Error, int UpdatedDefinitionCount, int InsertedBlockCount) ApplyHebOnStandardCargoDefinitions(
        RhinoDoc doc,
        IReadOnlyList<InstanceObject> cargoInstances,
        LashingContext layerContext,
        InstanceDefinition hebDefinition,
        BoundingBox hebBox,
        int hebCountPerSide,
        StandardCargoHebDirection hebDirection)
    {
        var processedDefinitionIndexes = new HashSet<int>();
        var updatedDefinitionCount = 0;
        var insertedBlockCount = 0;

        foreach (var cargoInstance in cargoInstances)
        {
            var definition = cargoInstance.InstanceDefinition;
            if (definition is null || !processedDefinitionIndexes.Add(definition.Index))
            {
                continue;
            }

            var upsertResult = UpsertHebOnDefinition(
                doc,
                definition,
                layerContext,
                hebDefinition,
                hebBox,
                hebCountPerSide,
                hebDirection);

            if (!upsertResult.Success)
            {
                return (
                    false,
                    $"Standard cargo definition '{definition.Name}': {upsertResult.Error}",
                    0,
                    0);
            }

            updatedDefinitionCount++;
            insertedBlockCount += upsertResult.InsertedBlockCount;
        }

        return (true, null, updatedDefinitionCount, insertedBlockCount);
    }

    /// <summary>
    /// Rebuilds each distinct definition with no additions, which strips only the step-owned HEB
    /// objects that IsHebObject matches for this direction. The inserted count is always 0.
    /// </summary>
    private static (bool Success, string Error, int UpdatedDefinitionCount, int InsertedBlockCount) ClearHebOnStandardCargoDefinitions(
        RhinoDoc doc,
        IReadOnlyList<InstanceObject> cargoInstances,
        StandardCargoHebDirection hebDirection)
    {
        var processedDefinitionIndexes = new HashSet<int>();
        var updatedDefinitionCount = 0;

        foreach (var cargoInstance in cargoInstances)
        {
            var definition = cargoInstance.InstanceDefinition;
            if (definition is null || !processedDefinitionIndexes.Add(definition.Index))
            {
                continue;
            }

            if (!TryReplaceDefinitionGeometry(
                    doc,
                    definition,
                    Array.Empty<DefinitionObjectData>(),
                    hebDirection,
                    out var error))
            {
                return (
                    false,
                    $"Standard cargo definition '{definition.Name}': {error}",
                    0,
                    0);
            }

            updatedDefinitionCount++;
        }

        return (true, null, updatedDefinitionCount, 0);
    }

    /// <summary>
    /// The cargo box is in definition space, the same space the HEB references are placed in. If
    /// the calculator yields no placements, the definition is still rebuilt: matching HEBs are
    /// removed and 0 is reported as inserted.
    /// </summary>
    private static (bool Success, string Error, int InsertedBlockCount) UpsertHebOnDefinition(
        RhinoDoc doc,
        InstanceDefinition definition,
        LashingContext layerContext,
        InstanceDefinition hebDefinition,
        BoundingBox hebDefinitionBox,
        int hebCountPerSide,
        StandardCargoHebDirection hebDirection)
    {
        var cargoBox = CargoUtils.GetMainCargoBoundingBox(definition, Transform.Identity);
        if (!cargoBox.IsValid)
        {
            return (false, "Could not resolve standard cargo geometry to place HEB blocks.", 0);
        }

        // The size checks reject a flat HEB box on X or Y before any placement is calculated.
        var hebSizeY = hebDefinitionBox.Max.Y - hebDefinitionBox.Min.Y;
        var hebSizeX = hebDefinitionBox.Max.X - hebDefinitionBox.Min.X;
        if (hebSizeY <= RhinoMath.ZeroTolerance)
        {
            return (false, "HEB block width is invalid.", 0);
        }

        if (hebSizeX <= RhinoMath.ZeroTolerance)
        {
            return (false, "HEB block length is invalid.", 0);
        }

        var definitionObjects = CreateHebDefinitionObjects(
            cargoBox,
            hebCountPerSide,
            hebDefinitionBox,
            hebDefinition,
            layerContext.LashingSystem,
            hebDirection);

        if (!TryReplaceDefinitionGeometry(doc, definition, definitionObjects, hebDirection, out var modifyError))
        {
            return (false, modifyError, 0);
        }

        return (true, null, definitionObjects.Count);
    }

    /// <summary>
    /// Turns each calculated placement into one HEB reference. The counter is pre-incremented, so
    /// names run HEB_Longitudinal_1, HEB_Longitudinal_2 and so on for that direction.
    /// </summary>
    private static List<DefinitionObjectData> CreateHebDefinitionObjects(
        BoundingBox cargoBox,
        int hebCountPerSide,
        BoundingBox hebDefinitionBox,
        InstanceDefinition hebDefinition,
        int lashingSystemLayerIndex,
        StandardCargoHebDirection hebDirection)
    {
        var definitionObjects = new List<DefinitionObjectData>();
        var insertedCount = 0;
        var placements = StandardCargoHebPlacementCalculator.CalculatePlacements(
            cargoBox,
            hebDefinitionBox,
            hebDirection,
            hebCountPerSide,
            HebInnerGap,
            HebEdgeGap,
            0d);

        // Logs each placement as X/Y/yaw to three decimals, with placements separated by commas.
        Logger.Debug($"HEB placements are {string.Join(",", placements.Select(item => $"{item.BlockCenter.X:0.###}/{item.BlockCenter.Y:0.###}/{item.YawRadians:0.###}"))}");
        
        foreach (var placement in placements)
        {
            var translationTransform = CreateHebBlockTransform(hebDefinitionBox, placement);

            definitionObjects.Add(CreateHebDefinitionObject(
                hebDefinition,
                translationTransform,
                $"HEB_{hebDirection}_{++insertedCount}",
                lashingSystemLayerIndex,
                hebDirection));
        }
        
        return definitionObjects;
    }

    /// <summary>
    /// RhinoCommon applies the right-hand factor first, so the HEB is rotated about its own box
    /// center and then shifted. For example, with the center at (100,20,0), a placement at
    /// (500,300,0) and a yaw of π/2, the HEB turns in place about (100,20) and then moves by
    /// (400,280), landing its center on (500,300).
    /// </summary>
    private static Transform CreateHebBlockTransform(
        BoundingBox hebDefinitionBox,
        StandardCargoHebPlacement placement)
    {
        Point3d definitionCenter = hebDefinitionBox.Center;

        var translation = Transform.Translation(placement.BlockCenter - definitionCenter);

        // A yaw within ZeroTolerance skips the rotation entirely and returns the pure translation.
        if (Math.Abs(placement.YawRadians) <= RhinoMath.ZeroTolerance)
            return translation;

        var rotation = Transform.Rotation(
            placement.YawRadians,
            Vector3d.ZAxis,
            definitionCenter);

        return translation * rotation;
    }

    /// <summary>
    /// Builds a nested block reference to the HEB definition by Id, carrying the step's source and
    /// direction tags so that IsHebObject can find it on a later run.
    /// </summary>
    private static DefinitionObjectData CreateHebDefinitionObject(
        InstanceDefinition hebDefinition,
        Transform translationTransform,
        string name,
        int layerIndex,
        StandardCargoHebDirection hebDirection)
    {
        var attributes = new ObjectAttributes
        {
            Name = name
        };

        if (layerIndex >= 0)
        {
            attributes.LayerIndex = layerIndex;
        }

        attributes.SetUserString(
            General.ObjectSourceKey,
            General.InsertHebStepName);
        attributes.SetUserString(
            General.HebDirectionKey,
            hebDirection.ToString());
        
        return new DefinitionObjectData(
            new InstanceReferenceGeometry(hebDefinition.Id, translationTransform),
            attributes);
    }

    /// <summary>
    /// ModifyGeometry replaces the whole definition, so the kept objects are passed again as
    /// duplicates in parallel geometry and attribute lists. The new references follow after them.
    /// </summary>
    private static bool TryReplaceDefinitionGeometry(
        RhinoDoc doc,
        InstanceDefinition definition,
        IReadOnlyList<DefinitionObjectData> additions,
        StandardCargoHebDirection hebDirection,
        out string error)
    {
        error = null;
        if (doc is null || definition is null)
        {
            error = "Document or definition is invalid.";
            return false;
        }

        var updatedGeometry = new List<GeometryBase>();
        var updatedAttributes = new List<ObjectAttributes>();

        foreach (var rhinoObject in definition.GetObjects() ?? Array.Empty<RhinoObject>())
        {
            if (rhinoObject?.Geometry is null)
            {
                continue;
            }

            if (IsHebObject(rhinoObject, hebDirection))
            {
                continue;
            }

            updatedGeometry.Add(rhinoObject.Geometry.Duplicate());
            updatedAttributes.Add(rhinoObject.Attributes?.Duplicate() ?? new ObjectAttributes());
        }

        foreach (var addition in additions ?? Array.Empty<DefinitionObjectData>())
        {
            if (addition?.Geometry is null)
            {
                continue;
            }

            updatedGeometry.Add(addition.Geometry);
            updatedAttributes.Add(addition.Attributes?.Duplicate() ?? new ObjectAttributes());
        }

        var success = doc.InstanceDefinitions.ModifyGeometry(
            definition.Index,
            updatedGeometry,
            updatedAttributes);

        if (!success)
        {
            error = "Failed to update block definition geometry.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Matches only objects tagged with this step's source. Unlike the lashing-line check, a
    /// missing or whitespace direction tag counts as a match, so a step-owned HEB without a
    /// direction tag is removed whichever direction is active.
    /// </summary>
    private static bool IsHebObject(RhinoObject rhinoObject, StandardCargoHebDirection hebDirection)
    {
        if (rhinoObject.Geometry is null)
        {
            return false;
        }

        var attributes = rhinoObject.Attributes;
        var source = attributes?.GetUserString(General.ObjectSourceKey);
        var isCommandOwnedHeb = string.Equals(
            source,
            General.InsertHebStepName,
            StringComparison.Ordinal);
        if (!isCommandOwnedHeb)
        {
            return false;
        }

        var directionKey = attributes?.GetUserString(General.HebDirectionKey);
        return string.IsNullOrWhiteSpace(directionKey)
               || string.Equals(directionKey, hebDirection.ToString(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Holds one new HEB reference and its attributes until the rebuild splits them into the
    /// parallel lists.
    /// </summary>
    private sealed class DefinitionObjectData
    {
        public DefinitionObjectData(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
    }
}
