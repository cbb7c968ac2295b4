/*
 * Places HEB block references beneath the frame objects of tower section block definitions, or
 * strips them when the requested quantity is zero. Execute filters the selected instances to tower
 * sections and reads the HEB option and quantity from workflow state. It then resolves the HEB
 * definition and its bounding box, and rewrites each distinct tower definition once. A rewrite
 * keeps the existing objects that lack the "InsertHebStep" source tag and appends freshly built
 * references, so a rerun replaces earlier HEBs instead of stacking them. Frame boxes are gathered
 * through nested "MainCargoGeometry" instances with accumulated transforms, and Y positions come
 * from fixed left, middle and right group sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps;

using Rhino = global::Rhino;

internal sealed class TowerSectionInsertHebStep : ICargoLashingWorkflowStep
{
    /// <summary>
    /// A quantity of zero selects the removal path rather than being rejected as out of range.
    /// </summary>
    private const int ZeroHebQuantityPerSide = 0;
    /// <summary>
    /// Vertical clearance between the frame bottom and the HEB top; each HEB is placed below its
    /// frame.
    /// </summary>
    private const double GapZ = 0.1;
    /// <summary>
    /// Clear Y gap between neighbouring HEBs inside one group.
    /// </summary>
    private const double InnerGapY = 25.0;
    /// <summary>
    /// Clear Y gap between the outermost HEB and the frame's Y edge.
    /// </summary>
    private const double EdgeGapY = 5.0;
    /// <summary>
    /// Accepted range for non-zero quantities; it matches the cases GetGroupSizes knows.
    /// </summary>
    private const int MinHebQuantityPerSide = 2;
    private const int MaxHebQuantityPerSide = 9;
    public string Name => "InsertHebStep";

    public CargoLashingStepResult Execute(CargoLashingWorkflowContext context)
    {
        var towers = ResolveTowerInstances(context);
        if (towers.Count == 0)
        {
            return CargoLashingStepResult.Fail("No tower section instances were selected for HEB insertion.");
        }

        // The TryGetState result is ignored, so the option may stay null; it is only checked when
        // HEBs are being inserted, because removal does not need it.
        context.TryGetState("SelectedHebOption", out HebOptionItem selectedHebOption);
        var qtyPerSide = ResolveHebQuantityPerSide(context);
        // A missing quantity state also resolves to zero, so an absent selection clears HEBs
        // instead of failing.
        var removeHeb = qtyPerSide == ZeroHebQuantityPerSide;
        if (!removeHeb && (qtyPerSide < MinHebQuantityPerSide || qtyPerSide > MaxHebQuantityPerSide))
        {
            return CargoLashingStepResult.Fail("HEB quantity invalid.");
        }

        bool success;
        string error;
        int towerCount;
        int hebAppliedCount;

        if (removeHeb)
        {
            (success, error, towerCount, hebAppliedCount) = 
                ClearHebOnTowerDefinitions(context.Doc, towers);
        }
        else
        {
            // Only null or empty values are caught here; TryResolveHebDefinition additionally
            // rejects whitespace-only names after trimming.
            if (selectedHebOption == null
                || string.IsNullOrEmpty(selectedHebOption.BlockName)
                || string.IsNullOrEmpty(selectedHebOption.BlockFileName))
            {
                return CargoLashingStepResult.Fail("Selected HEB option is missing configuration.");
            }

            if (!TryResolveHebDefinition(
                    context,
                    selectedHebOption,
                    out var hebDefinition,
                    out var hebBox,
                    out error))
            {
                return CargoLashingStepResult.Fail(error);
            }

            (success, error, towerCount, hebAppliedCount) =
                ApplyHebOnTowerDefinitions(context.Doc, towers, context.LayerContext, hebDefinition, hebBox, qtyPerSide);
        }

        // Both paths report failure through the same tuple, so one check covers insert and clear.
        if (!success)
        {
            return CargoLashingStepResult.Fail(error);
        }

        if (removeHeb)
        {
            return CargoLashingStepResult.Ok(
                $"Cleared HEB object(s) on {towerCount} tower definition(s).");
        }

        return CargoLashingStepResult.Ok(
            $"Inserted {hebAppliedCount} HEB block(s) on {towerCount} tower definition(s).");
    }

    private static List<Rhino.DocObjects.InstanceObject> ResolveTowerInstances(CargoLashingWorkflowContext context)
    {
        // Only validated targets that the cargo service recognises as tower sections are kept;
        // other cargo types are silently dropped.
        return [.. context.ValidateTargetInstances().Where(item => context.CargoService.IsValidCargoByType(context.Doc, item, CargoType.TowerSection))];
    }

    private static int ResolveHebQuantityPerSide(CargoLashingWorkflowContext context)
    {
        // Falls back to zero when the state is absent, which Execute treats as a request to remove
        // HEBs.
        return !context.TryGetState<int>("SelectedHebQuantityPerSide", out var hebQuantityPerSide) ? ZeroHebQuantityPerSide : hebQuantityPerSide;
    }

    private static bool TryResolveHebDefinition(
        CargoLashingWorkflowContext context,
        HebOptionItem selectedHebOption,
        out Rhino.DocObjects.InstanceDefinition hebDefinition,
        out Rhino.Geometry.BoundingBox hebBox,
        out string error)
    {
        hebDefinition = null;
        hebBox = Rhino.Geometry.BoundingBox.Empty;
        error = null;

        // Values are trimmed before use, so surrounding spaces in the configured names do not
        // break the lookup.
        var blockName = selectedHebOption.BlockName?.Trim() ?? string.Empty;
        var blockFileName = selectedHebOption.BlockFileName?.Trim() ?? string.Empty;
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

        // Lookup is delegated with the "Lashing/Heb" string and the layer context; its error
        // message is passed through unchanged.
        if (!StepHelperUtils.TryResolveLashingBlockDefinition(
                context.Doc,
                "Lashing/Heb",
                blockName,
                blockFileName,
                context.LayerContext,
                out hebDefinition,
                out var resolveError))
        {
            error = resolveError;
            return false;
        }

        hebBox = BlockUtils.GetBoundingBoxBlockDefinition(hebDefinition, true);
        // An invalid box would make the width, centre and top Z used for placement meaningless, so
        // the step stops here.
        if (!hebBox.IsValid)
        {
            error = $"Invalid bounding box for HEB block '{hebDefinition.Name}'.";
            return false;
        }

        return true;
    }

    private static (bool Success, string Error, int TowerCount, int HebAppliedCount) ApplyHebOnTowerDefinitions(
        Rhino.RhinoDoc doc,
        IReadOnlyList<Rhino.DocObjects.InstanceObject> towers,
        LashingContext layerContext,
        Rhino.DocObjects.InstanceDefinition hebDefinition,
        Rhino.Geometry.BoundingBox hebBox,
        int qtyPerSide)
    {
        // Several selected instances can share one definition; indexing by definition means each
        // is rewritten once and TowerCount counts definitions, not instances.
        var visitedDefinitionIndexes = new HashSet<int>();
        var towerCount = 0;
        var hebAppliedCount = 0;

        foreach (var tower in towers)
        {
            var definition = tower.InstanceDefinition;
            if (definition == null || !visitedDefinitionIndexes.Add(definition.Index))
            {
                continue;
            }

            var (applied, error, appliedCount) = UpsertHebOnDefinition(doc, definition, layerContext, hebDefinition, hebBox, qtyPerSide);
            if (!applied)
            {
                // The loop stops at the first failure, and definitions already rewritten earlier
                // in this loop stay rewritten.
                return (false, $"Tower definition '{definition.Name}': {error}", 0, 0);
            }

            towerCount++;
            hebAppliedCount += appliedCount;
        }

        return (true, null, towerCount, hebAppliedCount);
    }

    private static (bool Success, string Error, int TowerCount, int HebAppliedCount) ClearHebOnTowerDefinitions(
        Rhino.RhinoDoc doc,
        IReadOnlyList<Rhino.DocObjects.InstanceObject> towers)
    {
        var visitedDefinitionIndexes = new HashSet<int>();
        var towerCount = 0;

        foreach (var tower in towers)
        {
            var definition = tower.InstanceDefinition;
            if (definition == null || !visitedDefinitionIndexes.Add(definition.Index))
            {
                continue;
            }

            // An empty additions list makes the rewrite only drop tagged HEB objects and keep
            // everything else.
            if (!TryReplaceDefinitionGeometry(doc, definition, [], out var error))
            {
                return (false, $"Tower definition '{definition.Name}': {error}", 0, 0);
            }

            towerCount++;
        }

        return (true, null, towerCount, 0);
    }

    private static (bool Success, string Error, int HebAppliedCount) UpsertHebOnDefinition(
        Rhino.RhinoDoc doc,
        Rhino.DocObjects.InstanceDefinition definition,
        LashingContext layerContext,
        Rhino.DocObjects.InstanceDefinition hebDefinition,
        Rhino.Geometry.BoundingBox hebDefinitionBox,
        int qtyPerSide)
    {
        var frames = new List<FrameInfo>();
        // Starting from the identity transform yields frame boxes in the tower definition's own
        // coordinates, the space in which the HEB references are added.
        CollectFramesRecursive(definition, Rhino.Geometry.Transform.Identity, frames);
        if (frames.Count == 0)
        {
            return (false, "Could not find frame geometry to place HEB blocks.", 0);
        }

        // Width is measured along Y because HEBs are spaced side by side along the frame's Y
        // extent.
        var hebWidth = hebDefinitionBox.Max.Y - hebDefinitionBox.Min.Y;
        var hebCenter = hebDefinitionBox.Center;
        var hebTopZ = hebDefinitionBox.Max.Z;
        if (hebWidth <= Rhino.RhinoMath.ZeroTolerance)
        {
            return (false, "HEB block width is invalid.", 0);
        }

        var hebAdditions = BuildHebAdditions(
            frames,
            qtyPerSide,
            hebWidth,
            hebCenter,
            hebTopZ,
            hebDefinition,
            layerContext.LashingSystem);
        if (!TryReplaceDefinitionGeometry(doc, definition, hebAdditions, out var error))
        {
            return (false, error, 0);
        }

        // The reported count is the number of references added to this definition across all of
        // its frames.
        return (true, null, hebAdditions.Count);
    }

    private static List<DefinitionObjectData> BuildHebAdditions(
        IReadOnlyList<FrameInfo> frames,
        int qtyPerSide,
        double hebWidth,
        Rhino.Geometry.Point3d hebCenter,
        double hebTopZ,
        Rhino.DocObjects.InstanceDefinition hebDefinition,
        int lashingSystemLayerIndex)
    {
        var hebAdditions = new List<DefinitionObjectData>();
        // The counter runs across all frames, so names stay unique within the definition, e.g.
        // HEB_FrameAft_1, HEB_FrameAft_2, HEB_FrameFwd_3.
        var hebIndex = 0;
        foreach (var frame in frames)
        {
            var bbox = frame.BBox;
            if (!bbox.IsValid)
            {
                continue;
            }

            // One Y value is returned per HEB; X and Z are shared by every HEB under the same
            // frame.
            var placementYs = BuildHebPlacementYPositions(bbox, qtyPerSide, hebWidth, InnerGapY, EdgeGapY);
            foreach (var placementY in placementYs)
            {
                var center = bbox.Center;
                var bottomZ = bbox.Min.Z - GapZ;
                // Moves the HEB box centre to the frame's X centre and the chosen Y, and its top
                // to 0.1 below the frame bottom; for a frame with Min.Z 0 and an HEB top at 20, dz
                // is -20.1.
                var translationTransform = Rhino.Geometry.Transform.Translation(
                    center.X - hebCenter.X,
                    placementY - hebCenter.Y,
                    bottomZ - hebTopZ);
                hebAdditions.Add(CreateHebDefinitionObject(
                    hebDefinition,
                    translationTransform,
                    $"HEB_{frame.Name}_{++hebIndex}",
                    lashingSystemLayerIndex));
            }
        }

        return hebAdditions;
    }

    private static DefinitionObjectData CreateHebDefinitionObject(
        Rhino.DocObjects.InstanceDefinition hebDefinition,
        Rhino.Geometry.Transform translationTransform,
        string name,
        int layerIndex)
    {
        var attributes = new Rhino.DocObjects.ObjectAttributes
        {
            Name = name
        };
        // A negative layer index leaves the attributes on their default layer.
        if (layerIndex >= 0)
        {
            attributes.LayerIndex = layerIndex;
        }
        // This tag is the only marker IsHebObject checks, so it is what lets a later run or a
        // clear find and drop these references.
        attributes.SetUserString("ObjectSourceKey", "InsertHebStep");

        return new DefinitionObjectData(
            new Rhino.Geometry.InstanceReferenceGeometry(hebDefinition.Id, translationTransform),
            attributes);
    }

    private static bool TryReplaceDefinitionGeometry(
        Rhino.RhinoDoc doc,
        Rhino.DocObjects.InstanceDefinition definition,
        IReadOnlyList<DefinitionObjectData> additions,
        out string error)
    {
        error = null;
        if (doc == null || definition == null)
        {
            error = "Document or definition is invalid.";
            return false;
        }

        var geometry = new List<Rhino.Geometry.GeometryBase>();
        var attributes = new List<Rhino.DocObjects.ObjectAttributes>();

        // A null object list is treated as empty, so such a definition ends up holding only the
        // additions.
        foreach (var rhinoObject in definition.GetObjects() ?? [])
        {
            // Objects with null geometry are skipped as well, so they are not carried into the
            // rewritten definition.
            if (rhinoObject?.Geometry == null || IsHebObject(rhinoObject))
            {
                continue;
            }

            // Kept objects are copied with duplicated geometry and attributes before the
            // definition's contents are replaced.
            geometry.Add(rhinoObject.Geometry.Duplicate());
            attributes.Add(rhinoObject.Attributes?.Duplicate() ?? new Rhino.DocObjects.ObjectAttributes());
        }

        foreach (var addition in additions ?? [])
        {
            if (addition?.Geometry == null)
            {
                continue;
            }

            // Addition geometry is passed as built, while its attributes are duplicated like those
            // of the kept objects.
            geometry.Add(addition.Geometry);
            attributes.Add(addition.Attributes?.Duplicate() ?? new Rhino.DocObjects.ObjectAttributes());
        }

        // The definition's whole contents are replaced by the combined lists, which must stay
        // aligned index by index.
        if (!doc.InstanceDefinitions.ModifyGeometry(
                definition.Index,
                geometry,
                attributes))
        {
            error = "Failed to update block definition geometry.";
            return false;
        }

        return true;
    }

    private static bool IsHebObject(Rhino.DocObjects.RhinoObject rhinoObject)
    {
        if (rhinoObject?.Geometry == null)
        {
            return false;
        }

        var objectSourceKey = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
        // Ordinal comparison, so only the exact tag string written by CreateHebDefinitionObject
        // matches.
        return string.Equals(objectSourceKey, "InsertHebStep", StringComparison.Ordinal);
    }

    private static void CollectFramesRecursive(
        Rhino.DocObjects.InstanceDefinition towerInstanceDefinition,
        Rhino.Geometry.Transform transform,
        ICollection<FrameInfo> frames,
        HashSet<int> visited = null)
    {
        if (towerInstanceDefinition == null || frames == null)
        {
            return;
        }

        visited ??= [];
        // A definition already on the current nesting path is not entered again, which stops
        // self-referencing blocks from recursing forever.
        if (!visited.Add(towerInstanceDefinition.Index))
        {
            return;
        }

        foreach (var rhinoObject in towerInstanceDefinition.GetObjects() ?? [])
        {
            if (rhinoObject == null)
            {
                continue;
            }

            // Attribute name is preferred, then the object's own name, so unnamed objects get an
            // empty string and never match a frame name.
            var objName = rhinoObject.Attributes?.Name ?? rhinoObject.Name ?? string.Empty;
            if (IsFrameName(objName))
            {
                var localBox = RhinoObjectUtils.GetBoundingBoxInTargetCoordinates(
                    rhinoObject,
                    transform,
                    false,
                    false);
                if (localBox.IsValid)
                {
                    frames.Add(new FrameInfo(objName, localBox));
                }
            }

            // Recursion only follows child instances named exactly "MainCargoGeometry"
            // (case-sensitive), unlike the case-insensitive frame name check.
            if (rhinoObject is Rhino.DocObjects.InstanceObject childInstance
                && childInstance.InstanceDefinition != null
                && "MainCargoGeometry".Equals(objName))
            {
                // Composing the parent transform with the child's instance transform maps nested
                // geometry back into the top tower definition's coordinates.
                var nextTransform = transform * childInstance.InstanceXform;
                CollectFramesRecursive(
                    childInstance.InstanceDefinition,
                    nextTransform,
                    frames,
                    [.. visited]);
            }
        }
    }

    private static bool IsFrameName(string objectName)
    {
        return string.Equals(objectName, "FrameAft", StringComparison.OrdinalIgnoreCase)
               || string.Equals(objectName, "FrameFwd", StringComparison.OrdinalIgnoreCase);
    }

    private static (int LeftCount, int MiddleCount, int RightCount) GetGroupSizes(int quantity)
    {
        // Each tuple sums to the quantity; any quantity outside 2 to 9 yields all zeros, which
        // produces no positions.
        return quantity switch
        {
            2 => (1, 0, 1),
            3 => (1, 1, 1),
            4 => (2, 0, 2),
            5 => (2, 1, 2),
            6 => (2, 2, 2),
            7 => (2, 3, 2),
            8 => (4, 0, 4),
            9 => (3, 3, 3),
            _ => (0, 0, 0),
        };
    }

    private static List<double> BuildHebPlacementYPositions(
        Rhino.Geometry.BoundingBox frameBoundingBox,
        int hebCount,
        double hebWidth,
        double innerSpacing,
        double edgeSpacing)
    {
        (var leftCount, var middleCount, var rightCount) = GetGroupSizes(hebCount);
        if (leftCount + middleCount + rightCount == 0)
        {
            return [];
        }

        var frameMinY = frameBoundingBox.Min.Y;
        var frameMaxY = frameBoundingBox.Max.Y;
        var frameCenterY = frameBoundingBox.Center.Y;
        // Distance from the frame edge to the centre of the outermost HEB: half a width plus the
        // edge gap.
        var edgeOffsetY = (hebWidth * 0.5) + edgeSpacing;
        // Centre-to-centre distance within a group: one width plus the inner gap.
        var innerStep = hebWidth + innerSpacing;

        var positions = new List<double>(hebCount);
        if (leftCount > 0)
        {
            // With a frame Y from 0 to 1000, width 10 and quantity 5 (groups 2,1,2): edge offset
            // 10, step 35, left centre 27.5, giving 10 and 45; middle gives 500; right centre
            // 972.5 gives 955 and 990.
            var leftGroupCenterY = frameMinY + edgeOffsetY + (((leftCount - 1) * innerStep) / 2.0);
            AddSymmetricGroup(positions, leftCount, leftGroupCenterY, innerStep);
        }
        if (middleCount > 0)
        {
            AddSymmetricGroup(positions, middleCount, frameCenterY, innerStep);
        }
        if (rightCount > 0)
        {
            var rightGroupCenterY = frameMaxY - edgeOffsetY - (((rightCount - 1) * innerStep) / 2.0);
            AddSymmetricGroup(positions, rightCount, rightGroupCenterY, innerStep);
        }

        // Sorting puts positions in ascending Y, so the name counters in BuildHebAdditions follow
        // the HEBs from low Y to high Y.
        positions.Sort();
        return positions;

        static void AddSymmetricGroup(ICollection<double> positions, int groupCount, double groupCenterY, double spacingY)
        {
            if (positions == null || groupCount <= 0)
            {
                return;
            }

            for (var i = 0; i < groupCount; i++)
            {
                // Offsets are symmetric around the group centre: a group of 3 gets -1, 0 and +1
                // steps, and a group of 2 gets -0.5 and +0.5 steps.
                var yOffsetFromCenter = (i - ((groupCount - 1) / 2.0)) * spacingY;
                positions.Add(groupCenterY + yOffsetFromCenter);
            }
        }
    }

    /// <summary>
    /// Frame name paired with its bounding box in tower definition coordinates; a null name becomes
    /// empty.
    /// </summary>
    private sealed class FrameInfo
    {
        public FrameInfo(string name, Rhino.Geometry.BoundingBox bBox)
        {
            Name = name ?? string.Empty;
            BBox = bBox;
        }

        public string Name { get; }
        public Rhino.Geometry.BoundingBox BBox { get; }
    }

    /// <summary>
    /// Geometry and attributes for one object to be appended when a definition's contents are
    /// replaced.
    /// </summary>
    private sealed class DefinitionObjectData
    {
        public DefinitionObjectData(
            Rhino.Geometry.GeometryBase geometry,
            Rhino.DocObjects.ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public Rhino.Geometry.GeometryBase Geometry { get; }
        public Rhino.DocObjects.ObjectAttributes Attributes { get; }
    }
}
