/*
 * Builds dual-crane geometry for a three-spreader arrangement. The cargo-to-top model computes the
 * lower rigging first. Its two top attachment points are then handed to a dual vertical hook
 * resolver, which places both hooks and the top slings. The lower slings and shackle placements
 * are merged with the new top slings and two top-spreader shackles into a single result.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.CraneRigging.SlingsCalculator;

namespace NorvoDex.Core.Service.CraneRigging
{
    public sealed class DualCraneThreeSpreaderRiggingGeometryCalculator : IRiggingGeometryCalculator
    {
        public RiggingGeometryResult Calculate(RiggingGeometryInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));

            var threeSpreaderResult = new ThreeSpreaderCargoToTopModel().Calculate(input);

            // The near point comes first and the far point second. The shackle code below relies
            // on topSlings following this same order.
            var hookContext = new HookResolveContext
            {
                UpperAttachPoints = new[]
                {
                    threeSpreaderResult.TopAttachNear,
                    threeSpreaderResult.TopAttachFar
                },
                Yaw = 0.0,
                Input = input
            };

            var hookResolver = new DualVerticalHookResolver();
            var resolvedHooks = hookResolver.Resolve(hookContext);
            var topSlings = hookResolver.BuildTopSlings(hookContext, resolvedHooks);

            var allSlings = new List<Line>(threeSpreaderResult.SlingLines);
            allSlings.AddRange(topSlings);

            // Element 0 of SpreaderPlacements is taken as the top spreader. Its center and Z
            // rotation become the result's SpreaderCenter and SpreaderYawDeg.
            var topSpreader = threeSpreaderResult.SpreaderPlacements[0];
            var spreaderShacklePlacements = new List<SpreaderShacklePlacement>();
            // One top-level shackle is placed per top attachment point, each aimed at the To end
            // of its matching top sling. They are added ahead of the model's own shackle
            // placements.
            spreaderShacklePlacements.Add(SpreaderShacklePlacementBuilder.Create(
                topSpreader,
                SpreaderAttachmentLevel.Top,
                threeSpreaderResult.TopAttachNear,
                new[] { topSlings[0].To }));
            spreaderShacklePlacements.Add(SpreaderShacklePlacementBuilder.Create(
                topSpreader,
                SpreaderAttachmentLevel.Top,
                threeSpreaderResult.TopAttachFar,
                new[] { topSlings[1].To }));

            spreaderShacklePlacements.AddRange(threeSpreaderResult.SpreaderShacklePlacements);

            // Hook reference and hook points come from the first resolved hook, and Hooks carries
            // all of them.
            return new RiggingGeometryResult
            {
                HookReference = resolvedHooks[0].Reference,
                HookPoints = resolvedHooks[0].Points,
                Hooks = resolvedHooks,
                SpreaderCenter = topSpreader.Center,
                SpreaderPoints = new[]
                {
                    threeSpreaderResult.TopAttachNear,
                    threeSpreaderResult.TopAttachFar,
                    threeSpreaderResult.TopAttachBottomNear,
                    threeSpreaderResult.TopAttachBottomFar
                },
                LiftingPoints = threeSpreaderResult.LiftingPoints,
                SlingLines = allSlings,
                SpreaderPlacements = threeSpreaderResult.SpreaderPlacements,
                SpreaderShacklePlacements = spreaderShacklePlacements,
                SpreaderYawDeg = topSpreader.RotationZDeg
            };
        }
    }
}
