/*
 * Validates the target cargo instance and gathers the inputs that later rigging steps read from
 * context state. These are the cargo transform, a local bounding box, the centre of gravity,
 * exactly four ordered lifting points, tower dimensions for tower sections and, when a cargo
 * shackle applies, its block definition index and weight. Each failed check returns a failed
 * result, except missing tower data, which throws. The cargo transform is stored before the tower
 * and shackle checks, so it is present even when those later checks fail.
 */
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using NorvoDex.Core.Config;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.CargoUtils;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps
{
    public sealed class ResolveCargoGeometryStep : ICraneRiggingWorkflowStep
    {
        public string Name => "ResolveCargoGeometry";

        public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
        {
            var instance = context.ValidateTargetInstance();
            if (instance == null)
                return CraneRiggingStepResult.Fail("Target cargo instance not found.");

            // Lashed cargo uses only the main cargo's bounding box, taken in definition
            // coordinates with the identity transform. Other cargo uses the whole block
            // definition's box. Both stay local, because the instance transform is kept
            // separately.
            var bbox =
                context.CargoService.IsValidLashedCargo(context.Doc, instance, out _)
                    ? CargoUtils.GetMainCargoBoundingBox(instance.InstanceDefinition, Transform.Identity)
                    : BlockUtils.GetBoundingBoxBlockDefinition(instance.InstanceDefinition);

            if (!bbox.IsValid)
                return CraneRiggingStepResult.Fail("Could not determine cargo bounding box for rigging.");

            var xform = instance.InstanceXform;
            if (!xform.IsValid)
                return CraneRiggingStepResult.Fail("Cargo transform is not valid.");

            var localCog = RhinoObjectUtils.GetLocalCog(instance);
            if (!localCog.IsValid)
                return CraneRiggingStepResult.Fail("Could not resolve COG for the selected cargo.");

            // A null result or an empty point list fails here. Any other wrong count is caught
            // after ordering.
            var lp = context.LiftingPointService.GetLocalLiftingPoints(context.Doc, context.CargoId);
            if (lp == null || lp.Points.Count == 0)
                return CraneRiggingStepResult.Fail("Could not resolve lifting points for cargo.");

            // Ordering by Index gives later steps a stable lifting-point order. Five points, for
            // example, still fail the exact-four check below.
            var fourLp = lp.Points
                .OrderBy(p => p.Index)
                .Select(p => new Point3d(p.X, p.Y, p.Z))
                .ToList();

            if (fourLp.Count != 4)
                return CraneRiggingStepResult.Fail(
                    $"Exactly 4 lifting points are required, but found {fourLp.Count}. Edit lifting points before rigging.");

            context.SetState(CraneRiggingContextKeys.CargoTransform, xform);

            if (context.CargoType == CargoType.TowerSection)
            {
                // This throws instead of returning a failed result, so the caller sees an
                // exception when any tower attribute is missing or cannot be parsed.
                if (!IsValidTowerRiggingData(instance, out var towerData))
                    throw new InvalidOperationException("Could not resolve tower data.");

                context.SetState(CraneRiggingContextKeys.TowerRiggingData, towerData);
            }

            var shackleKey = lp.ShackleKey;

            // A cargo shackle is resolved only when belly slings are off and the lifting-point
            // data carries a shackle key that is neither blank nor "None" in any letter case.
            // Otherwise no shackle state is stored.
            if (!context.Input.EnableBellySlings
                && !string.IsNullOrWhiteSpace(shackleKey)
                && !string.Equals(shackleKey, "None", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryResolveShackleDefinition(
                        context,
                        shackleKey,
                        out var shackleDefIndex,
                        out var shackleError))
                {
                    return CraneRiggingStepResult.Fail($"Cargo shackle: {shackleError}");
                }

                context.SetState(
                    CraneRiggingContextKeys.CargoShackleDefinitionIndex,
                    shackleDefIndex);

                // The option is looked up again for its weight. If it is not found, 0.0 tonnes is
                // stored.
                var shackleOption = ShackleOptionsConfigProvider.Find(shackleKey);

                context.SetState(
                    CraneRiggingContextKeys.CargoShackleWeightTons,
                    shackleOption?.WeightTons ?? 0.0);
            }

            // Each COG coordinate is scaled through MetersToMillimeters before it is stored.
            context.SetState(
                CraneRiggingContextKeys.CargoCog,
                new Point3d(
                    MathUtils.MetersToMillimeters(localCog.X),
                    MathUtils.MetersToMillimeters(localCog.Y),
                    MathUtils.MetersToMillimeters(localCog.Z)));
            context.SetState(CraneRiggingContextKeys.LiftingPoints, fourLp);
            context.SetState(CraneRiggingContextKeys.CargoBBox, bbox);

            return CraneRiggingStepResult.Ok();
        }

        /// <summary>
        /// On failure, definitionIndex stays -1 and error explains the cause. A null definition
        /// counts as a failure even when the resolver reports success, and a null import error is
        /// reported as "Unknown import error."
        /// </summary>
        private static bool TryResolveShackleDefinition(
            CraneRiggingWorkflowContext context,
            string key,
            out int definitionIndex,
            out string error)
        {
            definitionIndex = -1;

            var option = ShackleOptionsConfigProvider.Find(key);
            if (option == null)
            {
                error = $"Unknown shackle selection '{key}'.";
                return false;
            }

            if (!BlockUtils.TryResolveLinkedBlockDefinition(
                    context.Doc,
                    option.Folder,
                    option.BlockName,
                    option.BlockFileName,
                    context.LayerContext.RiggingLayer,
                    out var definition,
                    out var importError)
                || definition == null)
            {
                error = $"Could not load shackle block '{option.DisplayLabel}': {importError ?? "Unknown import error."}";
                return false;
            }

            definitionIndex = definition.Index;
            error = string.Empty;
            return true;
        }

        private static bool IsValidTowerRiggingData(
            RhinoObject instance,
            out TowerRiggingData towerData)
        {
            double odSmall = 0d;
            double odLarge = 0d;
            double frameHeight = 0d;
            double frameWidth = 0d;
            double addToLength = 0d;

            var odSmallText = RhinoObjectUtils.GetString(instance, "OdSmall", "");
            var odLargeText = RhinoObjectUtils.GetString(instance, "OdLarge", "");
            var frameHeightText = RhinoObjectUtils.GetString(instance, "FrameHeight", "");
            var frameWidthText = RhinoObjectUtils.GetString(instance, "FrameWidth", "");
            var addToLengthText = RhinoObjectUtils.GetString(instance, "AddToLengthEachSide", "");

            // Each attribute needs non-blank text that parses with invariant culture. Because &&
            // stops at the first failure, the values after it stay 0. For example, a blank
            // FrameHeight leaves height, width and length addition at 0 and returns false.
            var hasRiggingData =
                !string.IsNullOrWhiteSpace(odSmallText) &&
                ParseUtils.TryParseDoubleInvariant(odSmallText, out odSmall, NumberStyles.Float) &&
                !string.IsNullOrWhiteSpace(odLargeText) &&
                ParseUtils.TryParseDoubleInvariant(odLargeText, out odLarge, NumberStyles.Float) &&
                !string.IsNullOrWhiteSpace(frameHeightText) &&
                ParseUtils.TryParseDoubleInvariant(frameHeightText, out frameHeight, NumberStyles.Float) &&
                !string.IsNullOrWhiteSpace(frameWidthText) &&
                ParseUtils.TryParseDoubleInvariant(frameWidthText, out frameWidth, NumberStyles.Float) &&
                !string.IsNullOrWhiteSpace(addToLengthText) &&
                ParseUtils.TryParseDoubleInvariant(addToLengthText, out addToLength, NumberStyles.Float);

            // The data is built even when parsing failed, holding zeros for the unread values, but
            // the caller uses it only when the method returns true. Every value is scaled through
            // MetersToMillimeters.
            towerData = new TowerRiggingData
            {
                OdSmallMm = MathUtils.MetersToMillimeters(odSmall),
                OdLargeMm = MathUtils.MetersToMillimeters(odLarge),
                FrameHeightMm = MathUtils.MetersToMillimeters(frameHeight),
                FrameWidthMm = MathUtils.MetersToMillimeters(frameWidth),
                AddToLengthEachSideMm = MathUtils.MetersToMillimeters(addToLength),
            };

            return hasRiggingData;
        }
    }
}
