/*
 * Computes single-crane rigging in two forms: slings running straight from the cargo to the hook,
 * or, with belly slings enabled, slings along polyline paths built by the belly model. Both forms
 * follow the same steps. First they pick the sling end points, then a sling length model solves
 * the hook height above the COG for the given length, then the four hook points are placed with no
 * yaw. The standard path returns straight SlingLines; the belly path returns SlingPolylinePaths
 * with measured SlingLengths. Unless slings correction is on, lengths that differ beyond the
 * tolerance throw.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.CraneRigging.SlingsCalculator;
using NorvoDex.Core.Utils;
using NorvoDex.Core.Validators;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging;

/// <summary>
/// Finds the hook reference above the cargo COG and compose 4 standard slings.
/// </summary>
public sealed class SingleCraneSlingsOnlyRiggingGeometryCalculator : IRiggingGeometryCalculator
{
    /// <summary>
    /// Lifting points are not checked here: the standard path requires four, while the belly path
    /// can fall back to the bounding box.
    /// </summary>
    public RiggingGeometryResult Calculate(RiggingGeometryInput input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (MathUtils.LessThanOrEqual(input.SlingLengthToCargoMm, 0))
            throw new ArgumentException("Sling length must be positive.", nameof(input));
        if (MathUtils.LessThan(input.SlingLengthToleranceMm, 0))
            throw new ArgumentException("Sling length tolerance cannot be negative.", nameof(input));

        // Hook offsets are read from config once and shared by the hook solver and the length
        // model.
        HookOffsets hook = HookOffsets.FromConfig();

        if (!input.EnableBellySlings)
            return BuildStandardResult(input, hook);

        return BuildBellyResult(input, hook);
    }

    private static RiggingGeometryResult BuildStandardResult(RiggingGeometryInput input, HookOffsets hookOffsets)
    {
        IReadOnlyList<Point3d> liftingPoints = input.LiftingPoints;
        if (liftingPoints == null || liftingPoints.Count != 4)
            throw new ArgumentException("Exactly 4 lifting points are required.", nameof(input));

        // When there is no valid bounding box, negative infinity is passed as the cargo top
        // height.
        double maxCargoZ = input.CargoBBox.IsValid ? input.CargoBBox.Max.Z : double.NegativeInfinity;
        var slingLengthModel = new SlingOnlyStandardSlingLengthModel(liftingPoints, maxCargoZ);
        Point3d hookReference = SolveHookReferenceOverCog(
            input.CargoCog,
            input.SlingLengthToCargoMm,
            hookOffsets,
            slingLengthModel);

        // A yaw of zero keeps the hook points in the fixed order (-X,-Y), (-X,+Y), (+X,-Y),
        // (+X,+Y), which HookEndIndex relies on.
        IReadOnlyList<Point3d> hookPoints = HookPointCalculator.Calculate(hookReference, 0.0);

        var slingLines = new Line[liftingPoints.Count];
        for (int i = 0; i < liftingPoints.Count; i++)
        {
            // Each sling runs from its lifting point to the hook point in the same quadrant around
            // the hook reference, so the order of the lifting points does not matter here.
            slingLines[i] = new Line(liftingPoints[i], hookPoints[HookEndIndex(liftingPoints[i], hookReference)]);
        }

        // Each length is compared with the first sling's length, not with the other lengths.
        if (!input.EnableSlingsCorrection && !AllSlingLengthsEqual(slingLines, input.SlingLengthToleranceMm))
            throw new InvalidOperationException($"Enable slings correction to rig this cargo or increase SlingLengthToleranceMm {input.SlingLengthToleranceMm}");

        // Only the straight SlingLines are filled; SlingLengths is left unset on this path.
        return new RiggingGeometryResult
        {
            HookReference = hookReference,
            HookPoints = hookPoints,
            LiftingPoints = liftingPoints,
            SlingLines = slingLines,
            Hooks = new[]
            {
                new HookPlacement
                {
                    Reference = hookReference,
                    Points = hookPoints
                }
            }
        };
    }

    private static RiggingGeometryResult BuildBellyResult(RiggingGeometryInput input, HookOffsets hookOffsets)
    {
        BoundingBox cargoBbox = input.CargoBBox;
        // A valid bounding box is required here, because both the anchors and the length model use
        // it.
        if (!cargoBbox.IsValid)
            throw new InvalidOperationException("Cargo bounding box is required for belly slings.");

        IReadOnlyList<Point3d> anchors = ResolveBellyAnchors(input.LiftingPoints, cargoBbox);
        var slingLengthModel = new SlingOnlyBellySlingLengthModel(anchors, cargoBbox.Max.Z);
        Point3d hookReference = SolveHookReferenceOverCog(
            input.CargoCog,
            input.SlingLengthToCargoMm,
            hookOffsets,
            slingLengthModel);

        IReadOnlyList<Point3d> hookPoints = HookPointCalculator.Calculate(hookReference, 0.0);
        // The model turns the solved hook into one point path per sling, and sling lengths are
        // measured along these paths rather than along straight lines.
        IReadOnlyList<IReadOnlyList<Point3d>> slingPolylinePaths = slingLengthModel.BuildPolylinePaths(hookReference, hookPoints);
        IReadOnlyList<SlingLengthDetail> slingLengths = BuildBellySlingLengths(slingPolylinePaths, input.SlingLengthToCargoMm);

        // On this path, the tolerance is checked by SlingLengthToleranceValidator against the
        // measured path lengths.
        if (!input.EnableSlingsCorrection)
            SlingLengthToleranceValidator.ThrowIfExceeded(slingLengths, input.SlingLengthToleranceMm);

        // The resolved anchors, not the raw lifting points, are reported as LiftingPoints.
        return new RiggingGeometryResult
        {
            HookReference = hookReference,
            HookPoints = hookPoints,
            LiftingPoints = anchors,
            SlingPolylinePaths = slingPolylinePaths,
            SlingLengths = slingLengths,
            Hooks = new[]
            {
                new HookPlacement
                {
                    Reference = hookReference,
                    Points = hookPoints
                }
            }
        };
    }

    /// <summary>
    /// With at least three lifting points, points 0 and 2 set the X and Z of each end, and each is
    /// spread to the bounding box's min and max Y; the other points are ignored. Example: lp1 =
    /// (-2000, 300, 100), with the box spanning Y from -1500 to 1500, gives (-2000, -1500, 100) and
    /// (-2000, 1500, 100). With null or fewer points, the four bottom corners of the box are used
    /// instead.
    /// </summary>
    private static IReadOnlyList<Point3d> ResolveBellyAnchors(IReadOnlyList<Point3d> liftingPoints, BoundingBox bbox)
    {
        if (liftingPoints != null && liftingPoints.Count >= 3)
        {
            Point3d lp1 = liftingPoints[0];
            Point3d lp3 = liftingPoints[2];
            // The message's "1,3" names indices 0 and 2, both of which must lie strictly below the
            // cargo top.
            if (MathUtils.GreaterThanOrEqual(lp1.Z, bbox.Max.Z) || MathUtils.GreaterThanOrEqual(lp3.Z, bbox.Max.Z))
                throw new InvalidOperationException("Lifting points 1,3 must be below the cargo top.");

            return new[]
            {
                new Point3d(lp1.X, bbox.Min.Y, lp1.Z),
                new Point3d(lp1.X, bbox.Max.Y, lp1.Z),
                new Point3d(lp3.X, bbox.Min.Y, lp3.Z),
                new Point3d(lp3.X, bbox.Max.Y, lp3.Z)
            };
        }

        return new[]
        {
            new Point3d(bbox.Min.X, bbox.Min.Y, bbox.Min.Z),
            new Point3d(bbox.Min.X, bbox.Max.Y, bbox.Min.Z),
            new Point3d(bbox.Max.X, bbox.Min.Y, bbox.Min.Z),
            new Point3d(bbox.Max.X, bbox.Max.Y, bbox.Min.Z)
        };
    }

    /// <summary>
    /// Only the first path gets the BellyNear role; every later path is BellyFar. Each entry keeps
    /// the requested length for comparison.
    /// </summary>
    private static IReadOnlyList<SlingLengthDetail> BuildBellySlingLengths(
        IReadOnlyList<IReadOnlyList<Point3d>> slingPolylinePaths,
        double inputLengthMm)
    {
        var list = new List<SlingLengthDetail>(slingPolylinePaths.Count);
        for (int i = 0; i < slingPolylinePaths.Count; i++)
        {
            list.Add(new SlingLengthDetail
            {
                Role = i == 0 ? SlingRole.BellyNear : SlingRole.BellyFar,
                LengthMm = PolylinePathLength(slingPolylinePaths[i]),
                InputLengthMm = inputLengthMm
            });
        }

        return list;
    }

    /// <summary>
    /// Sums the segment lengths, so a path with fewer than two points has length 0.
    /// </summary>
    private static double PolylinePathLength(IReadOnlyList<Point3d> path)
    {
        double total = 0;
        for (int i = 1; i < path.Count; i++)
            total += path[i - 1].DistanceTo(path[i]);
        return total;
    }

    /// <summary>
    /// Places the hook reference above the cargo COG at the height solved by the sling length model.
    /// </summary>
    private static Point3d SolveHookReferenceOverCog(
        Point3d cog,
        double slingLengthMm,
        HookOffsets hook,
        ISlingLengthModel slingLengthModel)
    {
        if (!cog.IsValid)
            throw new InvalidOperationException("Cargo COG is required but was not provided.");

        // The model reports a height it cannot reach as negative infinity, and only then is the
        // minimum length asked for.
        double hookEndZ = slingLengthModel.SolveHookEndZ(cog, slingLengthMm, hook);
        if (double.IsNegativeInfinity(hookEndZ))
        {
            double minRequired = slingLengthModel.MinimumSlingLength(cog, hook);
            // The reported minimum has 1 mm added before whole-millimetre formatting; for example,
            // 4321.4 becomes 4322.
            throw new InvalidOperationException(
                $"Sling length is too short. Minimum required: {(minRequired + 1):F0} mm.");
        }

        // The reference sits directly over the COG in X and Y, hook.Z below the solved hook-end
        // height.
        return new Point3d(cog.X, cog.Y, hookEndZ - hook.Z);
    }

    private static bool AllSlingLengthsEqual(IReadOnlyList<Line> slingLines, double inputTolerance)
    {
        // Expects at least one line, which holds for the four slings built in BuildStandardResult.
        double reference = slingLines[0].Length;
        for (int i = 1; i < slingLines.Count; i++)
        {
            if (!MathUtils.Equals(slingLines[i].Length, reference, inputTolerance)) return false;
        }

        return true;
    }

    private static int HookEndIndex(Point3d anchor, Point3d hookReference)
    {
        // A point lying on the hook reference's X or Y line counts as the + side, since the tests
        // use >=. Example: an anchor at (-1000, 800) against a reference at (0, 0) gives sideX
        // false and sideY true, so index 1, the (-X,+Y) hook point.
        bool sideX = anchor.X >= hookReference.X;
        bool sideY = anchor.Y >= hookReference.Y;
        if (!sideX && !sideY) return 0;
        if (!sideX && sideY) return 1;
        if (sideX && !sideY) return 2;
        return 3;
    }
}
