/*
 * Builds the rigging geometry for a cargo lifted by two cranes, each with its own spreader.
 * Calculate checks the input, reorders the four lifting points by Y within each pair, and passes
 * them to DualTwoSpreaderStandardModel. That model returns one result per crane, holding its hook,
 * spreader placement, two cargo-side and two hook-side sling lines, and their lengths. The two
 * per-crane results are then flattened into one RiggingGeometryResult, with shackle placements
 * taken from each sling line's end points.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.CraneRigging.SlingsCalculator;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging;

/// <summary>
/// Holds no state. RiggingGeometryCalculatorFactory creates a new instance when there are two
/// cranes and RiggingType.TwoSpreaders.
/// </summary>
public sealed class DualCraneTwoSpreaderRiggingGeometryCalculator : IRiggingGeometryCalculator
{

    public RiggingGeometryResult Calculate(RiggingGeometryInput input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        // Exactly four points are needed, because SortLiftingPoints reads indices 0 to 3 and does
        // no checks of its own.
        if (input.LiftingPoints == null || input.LiftingPoints.Count != 4)
            throw new ArgumentException("Exactly 4 lifting points are required.", nameof(input));

        Point3d cog = input.CargoCog;
        if (!cog.IsValid)
            throw new ArgumentException("Cargo COG is required.", nameof(input));
        if (MathUtils.LessThanOrEqual(input.SlingLengthToCargoMm, 0))
            throw new ArgumentException("Sling length to cargo must be positive.", nameof(input));
        if (MathUtils.LessThanOrEqual(input.SlingLengthSpreaderToHookMm, 0))
            throw new ArgumentException("Sling length spreader-to-hook must be positive.", nameof(input));
        // A tolerance of zero is accepted; only negative values are rejected.
        if (MathUtils.LessThan(input.SlingLengthToleranceMm, 0))
            throw new ArgumentException("Sling length tolerance cannot be negative.", nameof(input));
        // Belly slings are rejected rather than ignored, since this calculator only runs the
        // standard two-spreader model.
        if (input.EnableBellySlings)
            throw new ArgumentException("Belly slings are not supported for dual-crane two-spreader rigging.", nameof(input));

        // OneSpreaderInputValidator.Validate is not used here because it requires TopSpreaderData;
        // this path requires LowerSpreaderData and checks its dimensions instead.
        SpreaderRiggingData lower = input.LowerSpreaderData
            ?? throw new ArgumentException("Lower spreader data is required.", nameof(input));

        if (MathUtils.LessThanOrEqual(lower.LengthMm, 0))
            throw new ArgumentException("Lower spreader length must be positive.", nameof(input));
        if (MathUtils.LessThanOrEqual(lower.HeightMm, 0))
            throw new ArgumentException("Lower spreader height must be positive.", nameof(input));
        if (MathUtils.LessThan(lower.TopPointDropMm, 0) || MathUtils.LessThan(lower.BottomPointRaiseMm, 0))
            throw new ArgumentException("Spreader attachment offsets cannot be negative.", nameof(input));

        // Only swaps within the pairs (0,1) and (2,3), so that each pair runs from lower to higher
        // Y; the order of the two pairs is kept.
        List<Point3d> liftingPoints = OneSpreaderInputValidator.SortLiftingPoints(input.LiftingPoints);

        var model = new DualTwoSpreaderStandardModel();
        // c1 is the first crane's result and c2 the second's, and everything below is read from
        // them.
        var (c1, c2) = model.Calculate(input, liftingPoints);

        var spreaderPlacements = new[] { c1.Spreader, c2.Spreader };

        // HookReference and HookPoints carry only the first crane's hook, while Hooks holds both.
        // Shackles are listed per crane, first crane then second: cargo A and cargo B at the
        // spreader's bottom level, then hook A and hook B at its top level. SlingLines and
        // SlingLengths share one order, all four cargo slings first and then all four hook slings,
        // so the same index names the same sling in both.
        var result = new RiggingGeometryResult
        {
            HookReference = c1.Hook.Reference,
            HookPoints = c1.Hook.Points,
            Hooks = new[] { c1.Hook, c2.Hook },
            SpreaderPlacements = spreaderPlacements,
            SpreaderShacklePlacements = new[]
            {
                SpreaderShacklePlacementBuilder.Create(
                    c1.Spreader,
                    SpreaderAttachmentLevel.Bottom,
                    c1.LineCargoA.From,
                    c1.LineCargoA.To),
                SpreaderShacklePlacementBuilder.Create(
                    c1.Spreader,
                    SpreaderAttachmentLevel.Bottom,
                    c1.LineCargoB.From,
                    c1.LineCargoB.To),
                SpreaderShacklePlacementBuilder.Create(
                    c1.Spreader,
                    SpreaderAttachmentLevel.Top,
                    c1.LineHookA.From,
                    c1.LineHookA.To),
                SpreaderShacklePlacementBuilder.Create(
                    c1.Spreader,
                    SpreaderAttachmentLevel.Top,
                    c1.LineHookB.From,
                    c1.LineHookB.To),
                SpreaderShacklePlacementBuilder.Create(
                    c2.Spreader,
                    SpreaderAttachmentLevel.Bottom,
                    c2.LineCargoA.From,
                    c2.LineCargoA.To),
                SpreaderShacklePlacementBuilder.Create(
                    c2.Spreader,
                    SpreaderAttachmentLevel.Bottom,
                    c2.LineCargoB.From,
                    c2.LineCargoB.To),
                SpreaderShacklePlacementBuilder.Create(
                    c2.Spreader,
                    SpreaderAttachmentLevel.Top,
                    c2.LineHookA.From,
                    c2.LineHookA.To),
                SpreaderShacklePlacementBuilder.Create(
                    c2.Spreader,
                    SpreaderAttachmentLevel.Top,
                    c2.LineHookB.From,
                    c2.LineHookB.To),
            },
            LiftingPoints = liftingPoints,
            SlingLines = new[]
            {
                c1.LineCargoA,
                c1.LineCargoB,
                c2.LineCargoA,
                c2.LineCargoB,
                c1.LineHookA,
                c1.LineHookB,
                c2.LineHookA,
                c2.LineHookB
            },
            SlingLengths = new[]
            {
                c1.SlingCargoA,
                c1.SlingCargoB,
                c2.SlingCargoA,
                c2.SlingCargoB,
                c1.SlingHookA,
                c1.SlingHookB,
                c2.SlingHookA,
                c2.SlingHookB
            }
        };

        return result;
    }
}
