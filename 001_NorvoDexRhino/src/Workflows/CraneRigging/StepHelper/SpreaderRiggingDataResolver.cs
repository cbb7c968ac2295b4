/*
 * Builds the SpreaderRiggingData that both spreader block steps store in the context. Length and
 * height come from the block bounding box. Attachment offsets come from the user's saved
 * lifting-point selection, with the spreader's configured points as the fallback. Shackle block
 * definitions come from the saved shackle keys. The cargo is looked up only so the saved selection
 * can be fetched for it. Errors are reported through the out parameter while data is still
 * returned, so callers must check the error string.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Config;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Utils;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Workflows.CraneRigging.StepHelper;

internal static class SpreaderRiggingDataResolver
{
    /// <summary>
    /// Returns the data together with an error string: empty on success and a message on failure,
    /// in which case ShackleDefinitions is left unset.
    /// </summary>
    public static SpreaderRiggingData Build(
        CraneRiggingWorkflowContext context,
        SpreaderOptionItem spreader,
        BoundingBox spreaderBoundingBox,
        out string? error)
    {
        // If CargoId is empty or is not valid cargo, selectedCargo stays null and the saved
        // selection is looked up without a cargo.
        SpecialCargo? selectedCargo = null;
        if (context.CargoId != System.Guid.Empty &&
            context.CargoService.IsValidCargo(context.Doc, context.CargoId, out _, out var specialCargo))
        {
            selectedCargo = specialCargo;
        }

        var savedSelection = context.SpreaderLiftingPointService.GetSavedSelection(
            context.Doc,
            spreader,
            selectedCargo);
        // LengthMm is the X extent and HeightMm the Z extent; for example, a box from X -2000 to
        // 2000 gives a LengthMm of 4000.
        var riggingData = new SpreaderRiggingData
        {
            LengthMm = spreaderBoundingBox.Max.X - spreaderBoundingBox.Min.X,
            HeightMm = spreaderBoundingBox.Max.Z - spreaderBoundingBox.Min.Z,
            TopPointDropMm = spreader.TopPointDropMm,
            BottomPointRaiseMm = spreader.BottomPointRaiseMm,
            TopPointOffsetsMm = ResolveOffsets(
                spreader,
                spreaderBoundingBox.Center.X,
                savedSelection,
                isTop: true),
            BottomPointOffsetsMm = ResolveOffsets(
                spreader,
                spreaderBoundingBox.Center.X,
                savedSelection,
                isTop: false)
        };

        var shackleDefinitions = new List<SpreaderShackleDefinition>();
        // The top shackle is resolved first; if it fails, the bottom one is not tried and error
        // holds the top shackle's message.
        if (!TryAddShackleDefinition(
                context,
                spreader,
                SpreaderAttachmentLevel.Top,
                savedSelection?.TopShackleKey,
                shackleDefinitions,
                out error) ||
            !TryAddShackleDefinition(
                context,
                spreader,
                SpreaderAttachmentLevel.Bottom,
                savedSelection?.BottomShackleKey,
                shackleDefinitions,
                out error))
        {
            // On failure the data is returned without shackle definitions; the caller detects this
            // from the non-empty error.
            return riggingData;
        }

        riggingData.ShackleDefinitions = shackleDefinitions;
        return riggingData;
    }

    /// <summary>
    /// Body-local X offsets of this spreader's attachment points, relative
    /// to the center of its bounding box. Explicit user selections of two
    /// points take priority; otherwise the first and last configured points
    /// are used. Empty means "couldn't resolve".
    /// </summary>
    private static IReadOnlyList<double> ResolveOffsets(
        SpreaderOptionItem spreader,
        double spreaderCenterX,
        SpreaderLiftingSelection? selection,
        bool isTop)
    {
        var selectedPoints = isTop ? selection?.TopPoints : selection?.BottomPoints;
        // Only a selection of exactly two points is used; any other count falls back to the
        // configured points.
        if (selectedPoints is { Count: 2 })
        {
            // Sorting ascending gives [min, max]; for example, selected X values 1500 and 500 with
            // a centre X of 1000 give [-500, 500].
            var offsets = selectedPoints
                .Select(point => point.XMm - spreaderCenterX)
                .OrderBy(offset => offset)
                .ToList();
            // Coincident points fail this check and fall through to the configured points.
            if (MathUtils.GreaterThan(offsets[1], offsets[0]))
                return offsets;
        }

        var configuredPoints = isTop ? spreader.TopPointsMm : spreader.BottomPointsMm;
        if (configuredPoints != null && configuredPoints.Count >= 2)
        {
            // Only the first and last configured points are used, and Min/Max also handle a
            // descending list: for [3000, 1000, 200] with a centre of 1500, the result is [-1300,
            // 1500].
            double lastPoint = configuredPoints[configuredPoints.Count - 1];
            double minOffset = Math.Min(configuredPoints[0], lastPoint) - spreaderCenterX;
            double maxOffset = Math.Max(configuredPoints[0], lastPoint) - spreaderCenterX;
            if (MathUtils.GreaterThan(maxOffset, minOffset))
                return [minOffset, maxOffset];
        }

        // The empty list is returned when neither source yields two distinct points.
        return [];
    }

    private static bool TryAddShackleDefinition(
        CraneRiggingWorkflowContext context,
        SpreaderOptionItem spreader,
        SpreaderAttachmentLevel level,
        string? key,
        List<SpreaderShackleDefinition> definitions,
        out string? error)
    {
        error = string.Empty;
        // A blank key or "None" in any letter case means no shackle at this level, which counts as
        // success and adds nothing.
        if (string.IsNullOrWhiteSpace(key) || string.Equals(key, "None", System.StringComparison.OrdinalIgnoreCase))
            return true;

        // Gives messages such as "<label> top shackle: ", built from the lower-cased enum name.
        string prefix = $"{spreader.DisplayLabel} {level.ToString().ToLowerInvariant()} shackle: ";
        var option = ShackleOptionsConfigProvider.Find(key);
        if (option == null)
        {
            error = $"{prefix}Unknown shackle selection '{key}'.";
            return false;
        }

        // The shackle block is loaded onto the rigging layer. A null definition counts as a
        // failure even when the call returns true.
        if (!NorvoDex.Rhino.Utils.BlockUtils.TryResolveLinkedBlockDefinition(
            context.Doc,
            option.Folder,
            option.BlockName,
            option.BlockFileName,
            context.LayerContext.RiggingLayer,
            out var definition,
            out string? blockError) || definition == null)
        {
            error = $"{prefix}Could not load shackle block '{option.DisplayLabel}': {blockError ?? "Unknown import error."}";
            return false;
        }

        // Only the definition index and weight are kept, so later steps place instances by index.
        definitions.Add(new SpreaderShackleDefinition
        {
            Level = level,
            DefinitionIndex = definition.Index,
            WeightTons = option.WeightTons
        });
        return true;
    }
}
