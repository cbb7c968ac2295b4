/*
 * Adds straight lashing line segments to the block definitions behind the selected standard cargo
 * instances, or removes them when the per-side count is zero. Execute reads the pattern, direction
 * and count from the workflow context and handles each distinct block definition once.
 * UpsertPatternOnDefinition computes segments from the cargo box, widened by any HEB geometry, and
 * passes them to TryReplaceDefinitionGeometry. That method rebuilds the definition: it keeps every
 * existing object except lines this step tagged for the same direction, then appends the new ones.
 * Because of those tags a rerun replaces earlier lines for that direction instead of stacking more
 * on top. The first failing definition ends the run, and definitions already rebuilt keep their
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Service.Lashing;
using NorvoDex.Rhino.Utils.CargoUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using NorvoDex.Rhino.Utils;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps;

internal sealed class StandardCargoCreateLashingStep : ICargoLashingWorkflowStep
{
    public string Name => "CreateLashingStep";

    public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
    {
        // Only instances that pass target validation and are standard cargo take part; with none
        // left the step fails before any state is read.
        var selectedInstances = ResolveStandardCargoInstances(context);
        if (selectedInstances.Count == 0)
        {
            return CargoLashingStepResult.Fail("No standard cargo instances were selected for lashing pattern.");
        }

        if (!context.TryGetState(
                CargoLashingContextKeys.SelectedLashingPattern,
                out StandardCargoLashingPattern selectedPattern))
        {
            return CargoLashingStepResult.Fail("Selected lashing pattern is missing.");
        }

        // Unlike the pattern, a missing direction does not fail; it falls back to
        // PortsideStarboard, and the direction also decides which earlier lines a clear removes.
        var selectedDirection = context.TryGetState(
            CargoLashingContextKeys.SelectedLashingDirection,
            out StandardCargoLashingDirection selectedDirectionValue)
            ? selectedDirectionValue
            : StandardCargoLashingDirection.PortsideStarboard;

        // A missing count becomes 0, which turns the run into a clear action instead of an insert.
        var selectedNumberPerSide = context.TryGetState(CargoLashingContextKeys.SelectedLashingNumber, out int selectedNumberValue)
            ? selectedNumberValue
            : 0;

        var isClearAction = selectedNumberPerSide == 0;

        // Several instances can share one definition, so each definition index is handled once.
        // For example, three instances of two blocks give two rebuilds and a definition count of
        // 2.
        var processedDefinitionIndexes = new HashSet<int>();
        var updatedDefinitionCount = 0;
        var updatedLashingLineCount = 0;

        foreach (var cargoInstance in selectedInstances)
        {
            var definition = cargoInstance.InstanceDefinition;
            if (definition is null || !processedDefinitionIndexes.Add(definition.Index))
            {
                continue;
            }

            var upsertResult = UpsertPatternOnDefinition(
                context.Doc,
                definition,
                context.LayerContext.LashLine,
                selectedPattern,
                selectedDirection,
                selectedNumberPerSide,
                isClearAction);

            // Returns at the first failure; definitions rebuilt earlier in the loop are not rolled
            // back.
            if (!upsertResult.Success)
            {
                return CargoLashingStepResult.Fail($"Standard cargo definition '{definition.Name}': {upsertResult.Error}");
            }

            updatedDefinitionCount++;
            // This is the number of segments actually written after zero-length ones are dropped,
            // and it is 0 for a clear.
            updatedLashingLineCount += upsertResult.RequestedLashingLineCount;
        }

        if (isClearAction)
        {
            return CargoLashingStepResult.Ok($"Cleared lashing line(s) on {updatedDefinitionCount} standard cargo definition(s).");
        }

        return CargoLashingStepResult.Ok(
            $"Inserted {updatedLashingLineCount} lashing line(s) ({selectedPattern}, {selectedDirection}, n={selectedNumberPerSide}/side) " +
            $"on {updatedDefinitionCount} standard cargo definition(s).");
    }

    /// <summary>
    /// Same filter as the start of Execute: validated targets narrowed to standard cargo, collected
    /// into a list so the empty check and the loop use one snapshot.
    /// </summary>
    private static List<InstanceObject> ResolveStandardCargoInstances(CargoLashingWorkflowContext context)
    {
        return context.ValidateTargetInstances()
            .Where(item => context.CargoService.IsValidCargoByType(context.Doc, item, CargoType.Standard))
            .ToList();
    }

    /// <summary>
    /// Returns Success with Error null and the written line count, or Success false with a message
    /// and 0. The clear branch skips all geometry lookups.
    /// </summary>
    private static (bool Success, string Error, int RequestedLashingLineCount) UpsertPatternOnDefinition(
        RhinoDoc doc,
        InstanceDefinition definition,
        int lashLineLayerIndex,
        StandardCargoLashingPattern pattern,
        StandardCargoLashingDirection direction,
        int numberPerSide,
        bool isClearAction)
    {
        // No additions means the rebuild only strips this step's lines for the given direction and
        // keeps everything else.
        if (isClearAction)
        {
            if (!TryReplaceDefinitionGeometry(
                    doc,
                    definition,
                    Array.Empty<DefinitionObjectData>(),
                    direction,
                    out var clearError))
            {
                return (false, clearError, 0);
            }

            return (true, null, 0);
        }

        // The box is taken with the identity transform, in definition space, because the lines are
        // stored inside the definition rather than at each instance's position.
        var cargoBox = CargoUtils.GetMainCargoBoundingBox(definition, Transform.Identity);
        if (!cargoBox.IsValid)
        {
            return (false, "Could not resolve standard cargo geometry to place lashing pattern.", 0);
        }

        // A failure here aborts the definition. Success can still yield no HEB box, in which case
        // the attach box stays equal to the cargo box.
        if (!StepHelperUtils.TryResolveHebUnionAndDeckZ(definition, out var hebUnionForPattern, out var deckZForPattern, out var hebResolveError))
        {
            return (false, hebResolveError, 0);
        }

        // BoundingBox is a struct, so Union widens only attachBox and cargoBox keeps the bare
        // cargo extents for the calculator.
        var attachBox = cargoBox;
        if (hebUnionForPattern.HasValue && hebUnionForPattern.Value.IsValid)
        {
            attachBox.Union(hebUnionForPattern.Value);
        }

        // The anchor ratio, edge gap and D-ring offset are fixed here, and the deck Z resolved
        // above replaces the calculator's own deck height.
        var lines = StandardCargoLashingPatternCalculator.CalculateLines(
            cargoBox,
            attachBox,
            pattern,
            direction,
            numberPerSide,
            topAnchorHeightRatio: 1d / 3d,
            edgeGapAlongLength: 0d,
            dRingHorizontalOffset: 0d,
            overrideDeckZ: deckZForPattern);

        if (lines.Count == 0)
        {
            return (false, "Pattern calculator produced no lashing lines for the given inputs.", 0);
        }

        var definitionObjects = new List<DefinitionObjectData>(lines.Count);
        foreach (var line in lines)
        {
            var topAnchor = line.Top;
            var bottomAnchor = line.Bottom;

            var segment = new Line(topAnchor, bottomAnchor);
            // Segments whose ends meet within ZeroTolerance are dropped without error; the method
            // fails only when every segment is dropped.
            if (!segment.IsValid || segment.Length <= RhinoMath.ZeroTolerance)
            {
                continue;
            }

            // The :00 format pads the index on the side to two digits, so index 3 gives a name
            // ending in "_03" and index 12 one ending in "_12".
            definitionObjects.Add(new DefinitionObjectData(
                new LineCurve(segment),
                CreateLashingLineAttributes(
                    $"Lashing_{pattern}_{direction}_{line.SideName}_{line.IndexOnSide:00}",
                    lashLineLayerIndex,
                    pattern,
                    direction)));
        }

        if (definitionObjects.Count == 0)
        {
            return (false, "All generated lashing line segments were invalid (zero length).", 0);
        }

        if (!TryReplaceDefinitionGeometry(doc, definition, definitionObjects, direction, out var error))
        {
            return (false, error, 0);
        }

        return (true, null, definitionObjects.Count);
    }

    /// <summary>
    /// The layer stays at the default when the index is negative. The source and direction user
    /// strings are what IsLashingLineForDirection matches on later runs.
    /// </summary>
    private static ObjectAttributes CreateLashingLineAttributes(
        string name,
        int layerIndex,
        StandardCargoLashingPattern pattern,
        StandardCargoLashingDirection direction)
    {
        var attributes = new ObjectAttributes
        {
            Name = name
        };

        if (layerIndex >= 0)
        {
            attributes.LayerIndex = layerIndex;
        }

        attributes.SetUserString(General.ObjectSourceKey, General.CreateLashingStepName);
        attributes.SetUserString(General.LashingPatternKey, pattern.ToString());
        attributes.SetUserString(General.LashingDirectionKey, direction.ToString());

        return attributes;
    }

    /// <summary>
    /// ModifyGeometry replaces the whole content of the definition, so every object that is kept
    /// has to be supplied again as a duplicate. The geometry and attribute lists stay
    /// index-aligned, one entry each per object.
    /// </summary>
    private static bool TryReplaceDefinitionGeometry(
        RhinoDoc doc,
        InstanceDefinition definition,
        IReadOnlyList<DefinitionObjectData> additions,
        StandardCargoLashingDirection activeDirection,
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

        // A null object array is treated as an empty definition, so only the additions are
        // written.
        foreach (var rhinoObject in definition.GetObjects() ?? Array.Empty<RhinoObject>())
        {
            if (rhinoObject?.Geometry is null)
            {
                continue;
            }

            // Keep command ownership strict: only lines for the active pattern direction.
            if (IsLashingLineForDirection(rhinoObject, activeDirection))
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
    /// True only when the object carries this step's source tag and a non-empty direction tag equal
    /// to the active direction. A line this step tagged for another direction is kept, so lines for
    /// different directions can coexist in one definition.
    /// </summary>
    private static bool IsLashingLineForDirection(
        RhinoObject rhinoObject,
        StandardCargoLashingDirection activeDirection)
    {
        if (rhinoObject.Geometry is null)
        {
            return false;
        }

        var attributes = rhinoObject.Attributes;
        var source = attributes?.GetUserString(General.ObjectSourceKey);
        var isCommandOwnedLine = string.Equals(
            source,
            General.CreateLashingStepName,
            StringComparison.Ordinal);
        if (!isCommandOwnedLine)
        {
            return false;
        }

        var directionKey = attributes?.GetUserString(General.LashingDirectionKey);
        if (string.IsNullOrEmpty(directionKey))
        {
            return false;
        }

        return string.Equals(
            directionKey,
            activeDirection.ToString(),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Pairs one new geometry with its attributes until TryReplaceDefinitionGeometry splits them
    /// into the two parallel lists.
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
