/*
 * Shared helpers for lashing steps that locate or import a lashing block definition and gather HEB
 * blocks nested at any depth inside a cargo definition. TryResolveHebUnionAndDeckZ builds on the
 * recursive collector: it turns the HEB boxes found into one union box and a deck height, and it
 * rejects HEB whose bottom levels differ by more than HebDeckLevelTolerance.
 */
using NorvoDex.Rhino.Utils.CargoUtils;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Workflows.Lashing.Steps;

public abstract class StepHelperUtils
{
    /// <summary>
    /// The largest spread between the lowest and highest HEB bottom that still counts as a single
    /// deck level.
    /// </summary>
    public const double HebDeckLevelTolerance = 0.001;

    public static bool TryResolveLashingBlockDefinition(
        RhinoDoc doc,
        string folder,
        string blockName,
        string fileName,
        LashingContext layerContext,
        out InstanceDefinition? lashingBlockDefinition,
        out string? error)
    {
        lashingBlockDefinition = null;
        error = null;

        // A live definition already in the document is used as it is; a deleted one with the same
        // name is ignored, and the file is imported instead.
        if (BlockUtils.FindDefinitionByName(doc, blockName, out lashingBlockDefinition))
        {
            InstanceDefinition? definition = lashingBlockDefinition;
            if (definition is not null && !definition.IsDeleted)
            {
                return true;
            }
        }

        // The file is searched under the given folder, and a missing file ends with an error that
        // names it.
        if (!FileUtils.TryFindFilePath(fileName, out var sourcePath, folder))
        {
            error = $"Could not locate linked lashing block file '{fileName}' in Rhino search paths.";
            return false;
        }

        (bool success, InstanceDefinition? importedDefinition, bool _, string importError) = BlockUtils.ImportLinkedBlockDefinition(
            doc,
            blockName,
            sourcePath,
            layerContext.LashingSystem,
            false);
        // The imported linked block goes onto the lashing-system layer; on failure, the import's
        // own message is returned as the error.
        if (success)
        {
            lashingBlockDefinition = importedDefinition;
            return true;
        }

        error = importError;
        return false;
    }

    public static List<BoundingBox> CollectHebBoundingBoxesRecursive(
        InstanceDefinition definition,
        Transform definitionToRoot)
    {
        var result = new List<BoundingBox>();
        CollectHebBoundingBoxesInternal(
            definition,
            definitionToRoot,
            result,
            []);
        return result;
    }

    private static void CollectHebBoundingBoxesInternal(
        InstanceDefinition definition,
        Transform definitionToRoot,
        ICollection<BoundingBox> hebBoxes,
        HashSet<int> visited)
    {
        // The visited set stops a definition that contains itself through nested blocks, and since
        // it is copied for each child, only the current path is tracked, so a definition reached
        // through two sibling branches is scanned twice.
        if (definition is null || !visited.Add(definition.Index))
        {
            return;
        }

        foreach (RhinoObject? rhinoObject in definition.GetObjects() ?? [])
        {
            if (rhinoObject is not InstanceObject childInstance)
            {
                continue;
            }

            // An HEB instance is both recorded here and still descended into below.
            if (IsHebObject(childInstance))
            {
                BoundingBox bounds = RhinoObjectUtils.GetBoundingBoxInTargetCoordinates(childInstance, definitionToRoot, false, false);
                if (bounds.IsValid)
                {
                    hebBoxes.Add(bounds);
                }
            }

            if (childInstance.InstanceDefinition is null)
            {
                continue;
            }

            // Composes the parent-to-root transform with the child's placement so that boxes found
            // deeper map to root coordinates; for example, a child moved up 50 inside a parent
            // moved up 100 has its boxes raised by 150.
            Transform childToRoot = definitionToRoot * childInstance.InstanceXform;
            CollectHebBoundingBoxesInternal(
                childInstance.InstanceDefinition,
                childToRoot,
                hebBoxes,
                [..visited]);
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

    public static bool TryResolveHebUnionAndDeckZ(
        InstanceDefinition definition,
        out BoundingBox? hebUnion,
        out double? deckZ,
        out string? error)
    {
        hebUnion = null;
        deckZ = null;
        error = null;

        // If you have zero HEB you may skip any logic.
        List<BoundingBox> hebBoxes = CollectHebBoundingBoxesRecursive(definition, Transform.Identity);
        if (hebBoxes.Count == 0)
        {
            return true;
        }

        var minBottomZ = double.PositiveInfinity;
        var maxBottomZ = double.NegativeInfinity;
        // The union starts from the first box; unioning that box again in the loop leaves it
        // unchanged.
        var union = hebBoxes[0];
        foreach (BoundingBox box in hebBoxes)
        {
            union.Union(box);
            double bottomZ = box.Min.Z;
            if (bottomZ < minBottomZ)
            {
                minBottomZ = bottomZ;
            }

            if (bottomZ > maxBottomZ)
            {
                maxBottomZ = bottomZ;
            }
        }

        // For example, bottoms of 0 and 0.0008 pass with deckZ at the midpoint, 0.0004, while
        // bottoms of 0 and 0.002 fail.
        if (maxBottomZ - minBottomZ > HebDeckLevelTolerance)
        {
            error = $"HEB bottom levels are inconsistent. Min={minBottomZ:0.###}, Max={maxBottomZ:0.###}.";
            return false;
        }

        hebUnion = union;
        deckZ = (minBottomZ + maxBottomZ) * 0.5;
        return true;
    }
}
