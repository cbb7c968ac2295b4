/*
 * Shows the 3D sling force calculation as text dots: one per sling at its label point, mapped from
 * cargo-local into world space, and one hook load dot per hook reaction at the matching crane's
 * sheave point. The calculation result is checked first. When it is infeasible, no dots are drawn,
 * only a warning is shown through SlingForceWarningConduit, and the step still returns Ok.
 * Otherwise the step needs the cargo transform, rigging geometry, a configured force layer and the
 * sheave points. An unbalanced result is drawn in full and then reported through the same warning
 * path.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.CraneDto.SlingForceDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Workflows.CraneRigging.StepHelper;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Globalization;
using System;
using System.Linq;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps
{
    /// <summary>
    /// Draws per-sling tension dots at the calculated text point (in cargo-local space, same
    /// as all other geometry in this workflow), transformed into world space, and one hook
    /// load dot at each crane's sheave point. The step owns the document attributes.
    /// </summary>
    public sealed class DrawSlingForceMarksStep : ICraneRiggingWorkflowStep
    {
        public string Name => "DrawSlingForceMarks";

        public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
        {
            // Forces are drawn from the authoritative 3D calculation only. A calculation or
            // equilibrium failure therefore has no displayed substitute values.
            if (!context.TryGetState<SlingForceCalculationResult>(
                    "SlingTensionResult",
                    out var forceResult))
            {
                return CraneRiggingStepResult.Fail(
                    "Sling force calculation result was not available before drawing force marks.");
            }

            // Infeasible results return Ok with the warning text instead of Fail. The text falls
            // back from Warning to Error to a fixed message.
            if (!forceResult.IsFeasible)
            {
                var warningText = forceResult.Warning
                    ?? forceResult.Error
                    ?? "Sling forces could not be calculated.";
                SlingForceWarningConduit.Show(context.Doc, warningText);
                return CraneRiggingStepResult.Ok(warningText);
            }

            if (!context.TryGetState<Transform>("CargoTransform", out var cargoToWorld))
            {
                return CraneRiggingStepResult.Fail("Cargo transform was not resolved before drawing force marks.");
            }

            if (!context.TryGetState<RiggingGeometryResult>(
                    "RiggingGeometryResult",
                    out var riggingResult))
            {
                return CraneRiggingStepResult.Fail("Rigging geometry was not available for force marks.");
            }

            // A negative force layer index stops the step before any dot is added.
            if (context.LayerContext.SlingForceLayer < 0)
            {
                return CraneRiggingStepResult.Fail("Sling force layer was not configured before drawing force marks.");
            }

            var attributes = new ObjectAttributes
            {
                LayerIndex = context.LayerContext.SlingForceLayer
            };
            attributes.SetUserString("EllarixRiggingSource", "CraneRigging");
            attributes.SetUserString("RiggingCargoId", context.CargoId.ToString());
            // The crane id is formatted with the invariant culture here, while the cargo id uses
            // the default ToString.
            attributes.SetUserString("RiggingCraneId", context.CraneId.ToString(CultureInfo.InvariantCulture));

            // Sheave points are checked before the first dot is added, so this failure leaves no
            // partial marks.
            if (!context.TryGetState<Dictionary<int, Point3d>>("SheavePoints", out var sheavePoints))
            {
                return CraneRiggingStepResult.Fail("Sheave points were not available for hook force marks.");
            }

            foreach (var sling in forceResult.Slings)
            {
                // Both the label point and the force are transformed by the cargo transform. As a
                // result, the Tx/Ty/Tz line reports transformed components, while the first Tz
                // line shows VerticalReactionKn unchanged.
                var localPoint = sling.LabelPointMm;
                localPoint.Transform(cargoToWorld);

                var sheaveForce = sling.ForceOnCargoKn;
                sheaveForce.Transform(cargoToWorld);

                var mainText = $"T{sling.Index} = {RoundNumber(sling.TensionKn)} kN";
                // A negative HookIndex is labelled "Spreader". Non-negative indices are shown
                // one-based, so index 0 prints "Hook 1".
                var hookLabel = sling.HookIndex >= 0 ? $"Hook {sling.HookIndex + 1}" : "Spreader";
                var detailText = $"Tz = {RoundNumber(sling.VerticalReactionKn)} kN\n"
                    + $"Tx = {RoundNumber(sheaveForce.X)} kN   Ty = {RoundNumber(sheaveForce.Y)} kN   Tz = {RoundNumber(sheaveForce.Z)} kN\n"
                    + hookLabel;

                _ = context.Doc.Objects.AddTextDot(new TextDot(mainText, localPoint)
                {
                    SecondaryText = detailText
                }, attributes);
            }

            // The hook label itself is the term that compares directly with crane characteristics.
            foreach (var reaction in forceResult.HookReactions)
            {
                // Each reaction index must fit both the hook geometry list and the crane id list.
                // An out-of-range index fails the step after the sling dots have already been
                // added.
                if (reaction.HookIndex < 0 || reaction.HookIndex >= riggingResult.Hooks.Count
                    || reaction.HookIndex >= context.CraneIds.Count)
                {
                    return CraneRiggingStepResult.Fail(
                        $"Hook reaction {reaction.HookIndex + 1} has no matching hook geometry.");
                }

                // The hook index maps to a crane id through the CraneIds order, and that id keys
                // the sheave dictionary.
                var hookId = context.CraneIds[reaction.HookIndex];
                if (!sheavePoints.TryGetValue(hookId, out var attachmentPoint) || !attachmentPoint.IsValid)
                {
                    return CraneRiggingStepResult.Fail($"Sheave point was not available for crane {hookId}.");
                }

                var hookForce = reaction.ReactionKn;
                hookForce.Transform(cargoToWorld);
                // The headline shows the Z component of the transformed reaction, while the
                // Resultant line shows LoadKn unchanged.
                var mainText = $"HookLoad = {RoundNumber(hookForce.Z)} kN";
                var detailText = $"Vertical = {RoundNumber(hookForce.Z)} kN\n"
                    + $"Rx = {RoundNumber(hookForce.X)} kN   Ry = {RoundNumber(hookForce.Y)} kN   Rz = {RoundNumber(hookForce.Z)} kN\n"
                    + $"Resultant = {RoundNumber(reaction.LoadKn)} kN";

                _ = context.Doc.Objects.AddTextDot(new TextDot(mainText, attachmentPoint)
                {
                    SecondaryText = detailText
                }, attributes);
            }

            // The dots stay drawn for an unbalanced result; the warning is shown and returned with
            // Ok.
            if (!forceResult.IsBalanced)
            {
                var warningText = forceResult.Warning
                    ?? "Sling forces do not satisfy 3D equilibrium.";
                SlingForceWarningConduit.Show(context.Doc, warningText);
                return CraneRiggingStepResult.Ok(warningText);
            }

            return CraneRiggingStepResult.Ok();
        }

        /// <summary>
        /// Formats every displayed force to one decimal place, for example 12.34 to 12.3.
        /// </summary>
        private static double RoundNumber(double forceKn)
        {
            return MathUtils.Round(forceKn, 1);
        }
    }
}
