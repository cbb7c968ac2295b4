/*
 * Computes geometry for a single X-aligned spreader over the cargo COG, with two belly slings
 * looping under the cargo's bounding box and four top slings running from two upper attach points
 * to four hook points. The bottom attach Z comes from the belly model and is shared by both ends.
 * The spreader height is stacked on it to get the upper attach Z. The hook sits at the top-offset
 * midpoint, and one shared hook Z is solved from the four plan gaps. Loop paths and length details
 * follow, lengths are validated unless correction is enabled, and the result bundles placements,
 * lines, paths and shackle directions.
 */
using System.Runtime.InteropServices;
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Validators;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator;

internal sealed class OneSpreaderStandardBellyModel
{
    /// <summary>
    /// One belly model instance serves the attachment Z solve, the loop paths and the loop lengths.
    /// </summary>
    private readonly StandardCargoBellySlingLengthModel _bellySlingModel = new();

    public RiggingGeometryResult Calculate(
        RiggingGeometryInput input,
        IReadOnlyList<Point3d> liftingPoints,
        AttachmentOffsets topOffsets,
        AttachmentOffsets bottomOffsets)
    {
        var spreader = input.TopSpreaderData;
        // Geometry is sized from TopSpreaderData, and a null value stops the calculation before
        // any geometry is built.
        if (spreader is null)
            throw new InvalidOperationException("Invalid spreader data!");
        var cargoBBox = input.CargoBBox;
        // The bounding box is needed because the belly loops are routed around it.
        if (!cargoBBox.IsValid)
            throw new InvalidOperationException("Cargo bounding box is required for belly slings.");

        var cargoX = input.CargoCog.X;
        var cargoY = input.CargoCog.Y;
        // Bottom attach points differ from the COG only in X; their Z of 0 is replaced once the
        // belly solve gives a height.
        var bottomNear = new Point3d(cargoX + bottomOffsets.Near, cargoY, 0.0);
        var bottomFar = new Point3d(cargoX + bottomOffsets.Far, cargoY, 0.0);
        // Both bottom attach points take the higher of the two solved heights so the spreader
        // hangs level.
        var bottomZ = Math.Max(
            _bellySlingModel.SolveAttachmentZ(bottomNear, cargoBBox, input.SlingLengthToCargoMm),
            _bellySlingModel.SolveAttachmentZ(bottomFar,  cargoBBox, input.SlingLengthToCargoMm));
        var lAttachA = new Point3d(bottomNear.X, bottomNear.Y, bottomZ);
        var lAttachB = new Point3d(bottomFar.X, bottomFar.Y, bottomZ);
        var bottomFaceZ = bottomZ - spreader.BottomPointRaiseMm;
        var upperAttachZ = bottomFaceZ + spreader.HeightMm - spreader.TopPointDropMm;

        // OneSpreader is x-axis only: upper attach X offsets are from cargo cog, Y and Z are cargo cog / top attach derived.
        var uAttach0 = new Point3d(cargoX + topOffsets.Near, cargoY, upperAttachZ);
        var uAttach1 = new Point3d(cargoX + topOffsets.Far, cargoY, upperAttachZ);

        var hookConfig = CraneHookConfigProvider.Get();
        // The hook is centred at the top offsets' midpoint from COG X rather than at the COG
        // itself.
        var hookX = cargoX + topOffsets.Midpoint;
        // These hook points are built at Z 0 only to measure plan gaps; hook points 0 and 1 pair
        // with uAttach0, and 2 and 3 with uAttach1.
        var hookPositions = HookPointCalculator.Calculate(new Point3d(hookX, cargoY, 0), 0.0);
        // Push each hook Z to the per-attachment max so every hook sling is at least `SlingLength` (tolerance rule).
        // Throws if the horizontal gap is too wide to span with `SlingLength`.
        var hookAttachZ = SolveSharedAttachZForHook(
            new[]
            {
                (PlanDistance(uAttach0, hookPositions[0]), upperAttachZ),
                (PlanDistance(uAttach0, hookPositions[1]), upperAttachZ),
                (PlanDistance(uAttach1, hookPositions[2]), upperAttachZ),
                (PlanDistance(uAttach1, hookPositions[3]), upperAttachZ)
            }, input.SlingLengthSpreaderToHookMm, "Sling spreader-to-hook");
        var hookReference = new Point3d(hookX, cargoY, hookAttachZ - hookConfig.HookPointOffsetZMm);

        // Hook points are recomputed around the final reference, and this set, not the Z-0 one,
        // feeds the lines, lengths and shackles.
        var hookBodyPositions = HookPointCalculator.Calculate(hookReference, 0.0);
        // Each loop path starts at its bottom attach point; its second and second-to-last entries
        // later give the bottom shackle directions.
        var bottomRoutePath1 = _bellySlingModel.BuildLoopPath(lAttachA, cargoBBox);
        var bottomRoutePath2 = _bellySlingModel.BuildLoopPath(lAttachB, cargoBBox);
        var sideLengthsMm = BuildSlingLengths(input, uAttach0, uAttach1, lAttachA, lAttachB, hookBodyPositions, cargoBBox);
        // With correction enabled, the four lengths are returned unchecked.
        if (!input.EnableSlingsCorrection)
        {
            SlingLengthToleranceValidator.ThrowIfExceeded(sideLengthsMm, input.SlingLengthToleranceMm);
        }

        // Two top lines per upper attach point, matching the hook pairing used in the Z solve.
        var topLines = new List<Line>(4)
        {
            new Line(uAttach0, hookBodyPositions[0]),
            new Line(uAttach0, hookBodyPositions[1]),
            new Line(uAttach1, hookBodyPositions[2]),
            new Line(uAttach1, hookBodyPositions[3])
        };

        // The spreader is centred on the COG plan position at mid-height of its body, with no
        // rotation.
        var lowerSpreader = new SpreaderPlacement
        {
            Center = new Point3d(cargoX, cargoY, bottomFaceZ + spreader.HeightMm / 2.0),
            RotationZDeg = 0,
            RotationYDeg = 0,
            Role = SpreaderRole.Top
        };

        // SpreaderPoints are ordered upper near, upper far, lower near, lower far.
        return new RiggingGeometryResult
        {
            HookReference = hookReference,
            HookPoints = hookBodyPositions,
            SpreaderCenter = lowerSpreader.Center,
            SpreaderPoints = new[] { uAttach0, uAttach1, lAttachA, lAttachB },
            SpreaderYawDeg = lowerSpreader.RotationZDeg,
            SpreaderPlacements = new[] { lowerSpreader },
            SpreaderShacklePlacements = new[]
            {
                SpreaderShacklePlacementBuilder.Create(
                    lowerSpreader,
                    SpreaderAttachmentLevel.Top,
                    uAttach0,
                    new[] { hookBodyPositions[0], hookBodyPositions[1] }),
                SpreaderShacklePlacementBuilder.Create(
                    lowerSpreader,
                    SpreaderAttachmentLevel.Top,
                    uAttach1,
                    new[] { hookBodyPositions[2], hookBodyPositions[3] }),
                SpreaderShacklePlacementBuilder.Create(
                    lowerSpreader,
                    SpreaderAttachmentLevel.Bottom,
                    lAttachA,
                    new[] { bottomRoutePath1[1], bottomRoutePath1[bottomRoutePath1.Count - 2] }),
                SpreaderShacklePlacementBuilder.Create(
                    lowerSpreader,
                    SpreaderAttachmentLevel.Bottom,
                    lAttachB,
                    new[] { bottomRoutePath2[1], bottomRoutePath2[bottomRoutePath2.Count - 2] })
            },
            LiftingPoints = liftingPoints,
            SlingLines = topLines,
            SlingPolylinePaths = new[] { bottomRoutePath1, bottomRoutePath2 },
            SlingLengths = sideLengthsMm,
            Hooks = new[]
            {
                new HookPlacement { Reference = hookReference, Points = hookBodyPositions }
            }
        };
    }

    /// <summary>
    /// Reports four lengths: the two belly loops, then one top sling per upper attach point,
    /// measured to hook points 0 and 2; the slings to hook points 1 and 3 are not reported.
    /// </summary>
    private List<SlingLengthDetail> BuildSlingLengths(
        RiggingGeometryInput input,
        Point3d topNear,
        Point3d topFar,
        Point3d bottomNear,
        Point3d bottomFar,
        IReadOnlyList<Point3d> hookPoints,
        BoundingBox cargoBBox)
    {
        const int capacity = 4;
        var list = new List<SlingLengthDetail>(capacity);
        // SetCount gives the list four default entries, which the span then overwrites in place;
        // the span stays valid only while the list is not resized.
        CollectionsMarshal.SetCount(list, capacity);
        var span = CollectionsMarshal.AsSpan(list);
        var i = 0;

        // A belly length is the whole loop from the belly model, compared against the to-cargo
        // input length.
        span[i] = new SlingLengthDetail { Role = SlingRole.BellyNear, LengthMm = _bellySlingModel.TotalLoopLengthForAttachmentZ(bottomNear, cargoBBox), InputLengthMm = input.SlingLengthToCargoMm };
        i++;
        span[i] = new SlingLengthDetail { Role = SlingRole.BellyFar, LengthMm = _bellySlingModel.TotalLoopLengthForAttachmentZ(bottomFar, cargoBBox), InputLengthMm = input.SlingLengthToCargoMm };
        i++;
        span[i] = new SlingLengthDetail { Role = SlingRole.TopNear, LengthMm = topNear.DistanceTo(hookPoints[0]), InputLengthMm = input.SlingLengthSpreaderToHookMm };
        i++;
        span[i] = new SlingLengthDetail { Role = SlingRole.TopFar, LengthMm = topFar.DistanceTo(hookPoints[2]), InputLengthMm = input.SlingLengthSpreaderToHookMm };
        return list;
    }

    /// <summary>
    /// Horizontal distance only, ignoring Z, as the Z solve needs.
    /// </summary>
    private static double PlanDistance(Point3d sling, Point3d anchor)
    {
        var dx = sling.X - anchor.X;
        var dy = sling.Y - anchor.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // Single shared attach Z for a set of slings, each with its own lower endpoint and
    // horizontal gap. Picking the max per-attachment Z makes every sling at least
    // `lengthMm` long (lower attach lifted to the highest of them). Throws if any
    // horizontal gap exceeds `lengthMm`.
    private static double SolveSharedAttachZForHook(
        IReadOnlyList<(double PlanDistance, double LowerZ)> slings,
        double lengthMm,
        string label)
    {
        // An empty input would return negative infinity, since no sling raises the start value.
        var bestAttachZ = double.NegativeInfinity;
        foreach (var (planDistance, lowerZ) in slings)
        {
            // A gap exactly equal to the length is allowed and gives an attach Z equal to the
            // lower Z.
            if (planDistance > lengthMm)
                throw new InvalidOperationException(
                    $"A {label} is too short to span the horizontal gap " +
                    $"(needs {planDistance:F0} mm, input {lengthMm:F0} mm).");
            // Example: length 2000 at lower Z 5450 gives 7050 for a 1200 mm gap and 7450 for a 0
            // mm gap; the maximum, 7450, stretches the 1200-gap sling to about 2332 mm.
            var attachZ = lowerZ + Math.Sqrt(lengthMm * lengthMm - planDistance * planDistance);
            if (attachZ > bestAttachZ)
                bestAttachZ = attachZ;
        }
        return bestAttachZ;
    }
}
