/*
 * Adds or removes stopper blocks inside the block definitions of the selected standard cargo, one
 * stopper direction at a time. Execute reads the quantity, direction and stopper option from the
 * workflow state. A quantity of zero clears stoppers, and 1 to 9 inserts them. For insertion, the
 * stopper block definition is found in the document or imported from a linked file, placements
 * come from StandardCargoStopperPlacementCalculator, and each placement becomes a tagged block
 * reference. Each cargo definition is then rebuilt from its existing objects, minus earlier
 * stoppers of that direction, plus the new ones, so repeated runs replace stoppers rather than
 * pile them up.
 */
using System.Globalization;
using NorvoDex.Rhino.Utils.CargoUtils;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Service.Lashing;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps;

internal sealed class StandardCargoInsertStopperStep : ICargoLashingWorkflowStep
{
    /// <summary>
    /// Quantity zero selects clear mode rather than being an error; any other quantity must lie
    /// within MinStopperCountPerSide..MaxStopperCountPerSide.
    /// </summary>
    private const int ZeroStopperCountPerSide = 0;
    /// <summary>
    /// Passed unchanged to StandardCargoStopperPlacementCalculator as its inner and edge gap
    /// arguments.
    /// </summary>
    private const double StopperInnerGap = 5.0;
    private const double StopperEdgeGap = 0.0;
    private const int MinStopperCountPerSide = 1;
    private const int MaxStopperCountPerSide = 9;

    public string Name => "InsertStopperStep";

    public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
    {
        // Only instances that the cargo service classifies as standard cargo are kept, and an
        // empty result ends the step before any workflow state is read.
        List<InstanceObject> cargoInstances = ResolveStandardCargoInstances(context);
        if (cargoInstances.Count == 0)
        {
            return CargoLashingStepResult.Fail("No standard cargo instances were selected for stopper insertion.");
        }

        // The option may be missing or null here; it is checked only when inserting, so clearing
        // works with no stopper option chosen.
        context.TryGetState("SelectedStopperOption", out StopperOptionItem? selectedStopperOption);
        int stopperCountPerSide = ResolveStopperCountPerSide(context);

        // Direction is required in both modes, because clearing and inserting each touch only the
        // stoppers of one direction.
        if (!TryResolveStopperDirection(context, out StandardCargoStopperDirection stopperDirection, out string? directionError))
        {
            return CargoLashingStepResult.Fail(directionError!);
        }

        // Accepts 0 or 1..9; for example 10 or -1 fails here, before any definition is modified.
        if (stopperCountPerSide != ZeroStopperCountPerSide && (stopperCountPerSide < MinStopperCountPerSide || stopperCountPerSide > MaxStopperCountPerSide))
        {
            return CargoLashingStepResult.Fail("Stopper quantity invalid.");
        }

        bool success;
        string? error;
        int updatedDefinitions;
        int insertedStopperBlocks;
        if (stopperCountPerSide == ZeroStopperCountPerSide)
        {
            (success, error, updatedDefinitions, insertedStopperBlocks) = ClearStopperOnStandardCargoDefinitions(context.Doc, cargoInstances, stopperDirection);
        }
        else
        {
            if (!HasValidStopperSelection(selectedStopperOption))
            {
                return CargoLashingStepResult.Fail("Selected stopper option is missing configuration.");
            }

            // Resolving the block may import it into the document, so this runs only after the
            // quantity and option have passed validation.
            if (!TryResolveStopperDefinition(context, selectedStopperOption!, out InstanceDefinition? stopperDefinition, out BoundingBox stopperBox, out string? stopperError))
            {
                return CargoLashingStepResult.Fail(stopperError!);
            }

            (success, error, updatedDefinitions, insertedStopperBlocks) = ApplyStopperOnStandardCargoDefinitions(
                context.Doc,
                cargoInstances,
                context.LayerContext,
                stopperDefinition!,
                stopperBox,
                stopperCountPerSide,
                selectedStopperOption!,
                stopperDirection);
        }
        if (!success)
        {
            return CargoLashingStepResult.Fail(error!);
        }

        if (stopperCountPerSide == ZeroStopperCountPerSide)
        {
            // Clear mode reports only the number of definitions rebuilt, since its removed count
            // is always 0.
            return CargoLashingStepResult.Ok($"Cleared stopper object(s) on {updatedDefinitions} standard cargo definition(s).");
        }

        return CargoLashingStepResult.Ok(
            $"Inserted {insertedStopperBlocks} stopper block(s) on {updatedDefinitions} standard cargo definition(s).");
    }

    private static List<InstanceObject> ResolveStandardCargoInstances(CargoLashingWorkflowContext context)
    {
        return context.ValidateTargetInstances()
            .Where(item => context.CargoService.IsValidCargoByType(context.Doc, item, CargoType.Standard))
            .ToList();
    }

    private static int ResolveStopperCountPerSide(CargoLashingWorkflowContext context)
    {
        // A missing quantity counts as zero, which means clear mode.
        return context.TryGetState<int>("SelectedStopperQuantityPerSide", out var quantity) ? quantity : ZeroStopperCountPerSide;
    }

    private static bool TryResolveStopperDirection(
        CargoLashingWorkflowContext context,
        out StandardCargoStopperDirection stopperDirection,
        out string? error)
    {
        stopperDirection = default;
        error = null;
        if (!context.TryGetState("SelectedStopperDirection", out stopperDirection))
        {
            error = "Selected stopper direction is missing.";
            return false;
        }

        return true;
    }

    private static bool HasValidStopperSelection(StopperOptionItem? selectedStopperOption)
    {
        // Requires a real option rather than the none entry, non-blank block and file names, and a
        // positive strength, because the names locate the block and MaxKn is written onto every
        // stopper.
        return selectedStopperOption is { IsNone: false } &&
               !string.IsNullOrWhiteSpace(selectedStopperOption.BlockName) &&
               !string.IsNullOrWhiteSpace(selectedStopperOption.BlockFileName) &&
               selectedStopperOption.MaxKn > 0;
    }

    private static bool TryResolveStopperDefinition(
        CargoLashingWorkflowContext context,
        StopperOptionItem selectedStopperOption,
        out InstanceDefinition? stopperDefinition,
        out BoundingBox stopperBox,
        out string? error)
    {
        stopperDefinition = null;
        stopperBox = BoundingBox.Empty;
        error = null;

        // Trimmed names are used for lookup, so surrounding spaces in the option do not change
        // which block is found.
        string blockName = selectedStopperOption.BlockName.Trim();
        string fileName = selectedStopperOption.BlockFileName.Trim();
        if (string.IsNullOrWhiteSpace(blockName))
        {
            error = "Stopper block name is missing.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            error = "Stopper block file name is missing.";
            return false;
        }

        // An existing definition with this name is used first; the block file is looked up under
        // the Lashing/Stopper folder only when none is found.
        if (
            !StepHelperUtils.TryResolveLashingBlockDefinition(
                context.Doc,
                "Lashing/Stopper",
                blockName,
                fileName,
                context.LayerContext,
                out stopperDefinition,
                out var resolveError))
        {
            error = resolveError;
            return false;
        }

        // The box is in the stopper block's own coordinates; its extents are validated later and
        // its centre anchors the placement transform.
        stopperBox = BlockUtils.GetBoundingBoxBlockDefinition(stopperDefinition!, true);
        if (!stopperBox.IsValid)
        {
            error = $"Invalid bounding box for stopper block '{stopperDefinition!.Name}'.";
            return false;
        }

        return true;
    }

    private static (bool success, string? error, int updatedDefinitions, int insertedStopperBlocks) ApplyStopperOnStandardCargoDefinitions(
        RhinoDoc doc,
        IReadOnlyList<InstanceObject> cargoInstances,
        LashingContext layerContext,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperBox,
        int stopperCountPerSide,
        StopperOptionItem selectedStopperOption,
        StandardCargoStopperDirection stopperDirection)
    {
        // Keyed by definition index, so a definition shared by several selected instances is
        // rebuilt and counted once; for example, three instances of one cargo block give updated =
        // 1.
        var processed = new HashSet<int>();
        int updated = 0;
        int inserted = 0;

        foreach (InstanceObject cargo in cargoInstances)
        {
            InstanceDefinition? definition = cargo.InstanceDefinition;
            if (definition is null || !processed.Add(definition.Index))
            {
                continue;
            }

            (bool success, string? error, int insertedForDefinition) = UpsertStopperOnDefinition(
                doc,
                definition,
                layerContext,
                stopperDefinition,
                stopperBox,
                stopperCountPerSide,
                selectedStopperOption,
                stopperDirection);
            // Stops at the first failing definition and reports zero counts; definitions rebuilt
            // earlier in the loop keep their new geometry.
            if (!success)
            {
                return (false, $"Standard cargo definition '{definition.Name}': {error}", 0, 0);
            }

            updated++;
            inserted += insertedForDefinition;
        }

        return (true, null, updated, inserted);
    }

    private static (bool success, string? error, int updatedDefinitions, int removedInstances) ClearStopperOnStandardCargoDefinitions(
        RhinoDoc doc,
        IReadOnlyList<InstanceObject> cargoInstances,
        StandardCargoStopperDirection stopperDirection)
    {
        var processed = new HashSet<int>();
        int updated = 0;

        foreach (InstanceObject cargo in cargoInstances)
        {
            InstanceDefinition? definition = cargo.InstanceDefinition;
            if (definition is null || !processed.Add(definition.Index))
            {
                continue;
            }

            // Passing no additions makes the rebuild only drop stoppers of the chosen direction,
            // keeping every other object.
            if (!TryReplaceDefinitionGeometry(doc, definition, Array.Empty<DefinitionObjectData>(), stopperDirection, out string? replaceError))
            {
                return (false, $"Standard cargo definition '{definition.Name}': {replaceError}", 0, 0);
            }

            updated++;
        }

        return (true, null, updated, 0);
    }

    private static (bool success, string? error, int insertedStopperBlocks) UpsertStopperOnDefinition(
        RhinoDoc doc,
        InstanceDefinition definition,
        LashingContext layerContext,
        InstanceDefinition stopperDefinition,
        BoundingBox stopperDefinitionBox,
        int stopperCountPerSide,
        StopperOptionItem selectedStopperOption,
        StandardCargoStopperDirection stopperDirection)
    {
        // Measured in the definition's own space (identity transform) because the stoppers are
        // written into the definition, not into world coordinates.
        BoundingBox cargoBox = CargoUtils.GetMainCargoBoundingBox(definition, Transform.Identity);
        if (!cargoBox.IsValid)
        {
            return (false, "Could not resolve standard cargo geometry to place stopper blocks.", 0);
        }

        // All three extents must exceed zero tolerance, so a flat or degenerate stopper block is
        // rejected before any placement is computed.
        double blockSizeY = stopperDefinitionBox.Max.Y - stopperDefinitionBox.Min.Y;
        double blockSizeX = stopperDefinitionBox.Max.X - stopperDefinitionBox.Min.X;
        double blockHeightZ = stopperDefinitionBox.Max.Z - stopperDefinitionBox.Min.Z;
        if (blockSizeY <= RhinoMath.ZeroTolerance)
        {
            return (false, "Stopper block width is invalid.", 0);
        }

        if (blockSizeX <= RhinoMath.ZeroTolerance)
        {
            return (false, "Stopper block length is invalid.", 0);
        }

        if (blockHeightZ <= RhinoMath.ZeroTolerance)
        {
            return (false, "Stopper block height is invalid.", 0);
        }

        // Stoppers take the lowest HEB bottom as their base level when the definition holds HEB
        // blocks, otherwise the cargo's own bottom.
        double targetBottomZ = TryResolveHebBottomZ(definition, out double hebBottomZ) ? hebBottomZ : cargoBox.Min.Z;
        List<DefinitionObjectData> stopperDefinitionObjects = CreateStopperDefinitionObjects(
            cargoBox,
            stopperCountPerSide,
            stopperDefinitionBox,
            stopperDefinition,
            layerContext.LashingSystem,
            stopperDirection,
            selectedStopperOption,
            targetBottomZ);

        if (stopperDefinitionObjects.Count == 0)
        {
            return (false, "No stopper blocks were generated from standard cargo geometry.", 0);
        }

        if (!TryReplaceDefinitionGeometry(
                doc,
                definition,
                stopperDefinitionObjects,
                stopperDirection,
                out string? replaceError))
        {
            return (false, replaceError, 0);
        }

        // The reported count is the number of block references written into this definition.
        return (true, null, stopperDefinitionObjects.Count);
    }

    private static List<DefinitionObjectData> CreateStopperDefinitionObjects(
        BoundingBox cargoBox,
        int stopperCountPerSide,
        BoundingBox stopperDefinitionBox,
        InstanceDefinition stopperDefinition,
        int lashingSystemLayerIndex,
        StandardCargoStopperDirection stopperDirection,
        StopperOptionItem selectedStopperOption,
        double targetBottomZ)
    {
        var result = new List<DefinitionObjectData>();
        int index = 0;
        // Distance from the base level up to the cargo bottom; with the cargo bottom at 200 and an
        // HEB bottom at 0 it is 200, and without HEB it is 0 because targetBottomZ equals
        // cargoBox.Min.Z.
        double heightToHebTop = cargoBox.Min.Z - targetBottomZ;
        IReadOnlyList<StandardCargoStopperPlacement> placements = StandardCargoStopperPlacementCalculator.CalculatePlacements(
            cargoBox,
            stopperDefinitionBox,
            stopperDirection,
            stopperCountPerSide,
            StopperInnerGap,
            StopperEdgeGap,
            heightToHebTop);

        // Logs each placement as centre X, centre Y and yaw in radians, with entries joined by
        // "||".
        NorvoDex.Rhino.Utils.Logger.Debug(
            $"Stoppers: {string.Join(
                "||",
                placements.Select(item =>
                    $"{item.BlockCenter.X:0.##},{item.BlockCenter.Y:0.##},{item.YawRadians:0.##}"))}");

        foreach (StandardCargoStopperPlacement placement in placements)
        {
            Transform translation = CreateStopperBlockTransform(stopperDefinitionBox, placement);
            // Names run Stopper_<direction>_1, _2 and so on in placement order, because index is
            // pre-incremented.
            result.Add(CreateStopperDefinitionObject(
                stopperDefinition,
                translation,
                $"Stopper_{stopperDirection}_{++index}",
                lashingSystemLayerIndex,
                stopperDirection,
                selectedStopperOption));
        }

        return result;
    }

    private static Transform CreateStopperBlockTransform(
        BoundingBox stopperDefinitionBox,
        StandardCargoStopperPlacement placement)
    {
        Point3d stopperLocalCenter = stopperDefinitionBox.Center;
        // Moves the block so its bounding-box centre lands on the placement centre; for example, a
        // local centre of (10,5,0) and a placement of (110,5,0) give a shift of (100,0,0).
        Transform translation = Transform.Translation(placement.BlockCenter - stopperLocalCenter);
        // A near-zero yaw skips the rotation and returns the pure translation.
        if (Math.Abs(placement.YawRadians) <= RhinoMath.ZeroTolerance)
        {
            return translation;
        }

        Transform yawRotation = Transform.Rotation(
            placement.YawRadians,
            Vector3d.ZAxis,
            stopperLocalCenter);
        // In this product the right-hand factor applies first, so the block is turned about its
        // own centre and then moved, and the centre still ends at BlockCenter.
        return translation * yawRotation;
    }

    private static DefinitionObjectData CreateStopperDefinitionObject(
        InstanceDefinition stopperDefinition,
        Transform translationTransform,
        string name,
        int layerIndex,
        StandardCargoStopperDirection stopperDirection,
        StopperOptionItem selectedStopperOption)
    {
        var attributes = new ObjectAttributes
        {
            Name = name,
        };

        // A negative lashing-system layer index leaves the attributes on their default layer.
        if (layerIndex >= 0)
        {
            attributes.LayerIndex = layerIndex;
        }

        // These tags are how later runs find stoppers to replace in IsStopperObject, so the source
        // value must stay equal to the literal checked there; strength uses invariant culture so
        // the stored number always has a dot as its decimal separator.
        attributes.SetUserString("ObjectSourceKey", "InsertStopperStep");
        attributes.SetUserString("StopperDirectionKey", stopperDirection.ToString());
        attributes.SetUserString("strength in kN", selectedStopperOption.MaxKn.ToString(CultureInfo.InvariantCulture));

        // The reference points at the stopper definition by Id, so the cargo block nests the
        // stopper block instead of holding copies of its objects.
        return new DefinitionObjectData(new InstanceReferenceGeometry(stopperDefinition.Id, translationTransform), attributes);
    }

    private static bool TryReplaceDefinitionGeometry(
        RhinoDoc doc,
        InstanceDefinition definition,
        IReadOnlyList<DefinitionObjectData> additions,
        StandardCargoStopperDirection stopperDirection,
        out string? error)
    {
        error = null;
        if (doc is null || definition is null)
        {
            error = "Document or definition is invalid.";
            return false;
        }

        // The geometry and attribute lists stay parallel, index for index, because ModifyGeometry
        // pairs them by position.
        var mergedGeometry = new List<GeometryBase>();
        var mergedAttributes = new List<ObjectAttributes>();

        // Existing objects are kept as duplicates; stoppers of this direction are dropped here,
        // which is what makes reruns replace stoppers instead of accumulating them.
        foreach (RhinoObject? rhinoObject in definition.GetObjects() ?? [])
        {
            if (rhinoObject?.Geometry is null || IsStopperObject(rhinoObject, stopperDirection))
            {
                continue;
            }

            mergedGeometry.Add(rhinoObject.Geometry.Duplicate());
            mergedAttributes.Add(rhinoObject.Attributes?.Duplicate() ?? new ObjectAttributes());
        }

        foreach (DefinitionObjectData addition in additions ?? [])
        {
            if (addition?.Geometry is null)
            {
                continue;
            }

            // New geometry is added as it is, and only its attributes are duplicated.
            mergedGeometry.Add(addition.Geometry);
            mergedAttributes.Add(addition.Attributes?.Duplicate() ?? new ObjectAttributes());
        }

        // The whole content of the definition is swapped for the merged lists in this one call.
        if (!doc.InstanceDefinitions.ModifyGeometry(definition.Index, mergedGeometry, mergedAttributes))
        {
            error = "Failed to update block definition geometry.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false when no HEB instance with a valid box is found, letting the caller fall back
    /// to the cargo bottom.
    /// </summary>
    private static bool TryResolveHebBottomZ(InstanceDefinition definition, out double hebBottomZ)
    {
        hebBottomZ = 0;
        bool hasHeb = false;
        double minHebBottomZ = double.MaxValue;
        // Only objects directly inside this definition are inspected; nested definitions are not
        // searched, unlike StepHelperUtils.CollectHebBoundingBoxesRecursive.
        CollectHebBottom(definition, Transform.Identity, ref hasHeb, ref minHebBottomZ);

        if (!hasHeb)
        {
            return false;
        }

        hebBottomZ = minHebBottomZ;
        return true;
    }

    private static void CollectHebBottom(
        InstanceDefinition definition,
        Transform definitionToRoot,
        ref bool hasHeb,
        ref double minHebBottomZ)
    {
        foreach (RhinoObject? rhinoObject in definition.GetObjects() ?? [])
        {
            // An object counts as HEB only if it is a block instance and carries the source tag
            // checked in IsHebObject.
            if (rhinoObject is InstanceObject && IsHebObject(rhinoObject))
            {
                // With the identity transform passed in by TryResolveHebBottomZ, the boxes stay in
                // the definition's own coordinates.
                BoundingBox bounds = RhinoObjectUtils.GetBoundingBoxInTargetCoordinates(rhinoObject, definitionToRoot, false, false);
                if (bounds.IsValid)
                {
                    hasHeb = true;
                    minHebBottomZ = Math.Min(minHebBottomZ, bounds.Min.Z);
                }
            }
        }
    }

    private static bool IsHebObject(RhinoObject? rhinoObject)
    {
        if (rhinoObject?.Geometry is null)
        {
            return false;
        }

        string? key = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
        return "InsertHebStep".Equals(key, StringComparison.Ordinal);
    }

    private static bool IsStopperObject(RhinoObject rhinoObject, StandardCargoStopperDirection stopperDirection)
    {
        if (rhinoObject.Geometry is null)
        {
            return false;
        }

        ObjectAttributes? attributes = rhinoObject.Attributes;
        string? key = attributes?.GetUserString("ObjectSourceKey");
        if (!"InsertStopperStep".Equals(key, StringComparison.Ordinal))
        {
            return false;
        }

        string? directionKey = attributes?.GetUserString("StopperDirectionKey");
        // A stopper without a direction tag matches every direction, so any clear or insert run
        // removes it; stoppers tagged with another direction are kept.
        return string.IsNullOrWhiteSpace(directionKey) || string.Equals(directionKey, stopperDirection.ToString(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Pairs one geometry with its attributes so that additions can be merged into a definition
    /// alongside its existing objects.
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
