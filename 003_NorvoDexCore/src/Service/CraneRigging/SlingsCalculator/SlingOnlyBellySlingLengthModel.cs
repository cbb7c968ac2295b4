/*
 * Works out sling lengths and hook heights for belly slings whose anchors sit below the cargo top,
 * taking anchors in consecutive pairs. Each usable pair becomes a BellyPairPath that holds the
 * plan offsets from the hook ends to the anchors and the anchor's drop below the top. Its
 * closed-form minimum length drives MinimumSlingLength, and a bisection on hook height drives
 * SolveHookEndZ. The polyline builders place the hook ends, the points where each side crosses the
 * cargo top, and the anchors, giving six-point paths that PolylineLength sums.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator;

internal sealed class SlingOnlyBellySlingLengthModel : ISlingLengthModel
{
    /// <summary>
    /// Anchors are read as consecutive pairs: indices 0 and 1 form the first pair, 2 and 3 the
    /// second, and so on.
    /// </summary>
    private const int AnchorsPerPair = 2;

    private readonly IReadOnlyList<Point3d> _anchors;
    private readonly double _boxTopZ;

    public SlingOnlyBellySlingLengthModel(IReadOnlyList<Point3d> anchors, double boxTopZ)
    {
        ArgumentNullException.ThrowIfNull(anchors);
        // An odd count is rejected here because every pair loop reads index pairStartIndex + 1,
        // which would run off the end of the list.
        if (anchors.Count % AnchorsPerPair != 0)
            throw new ArgumentException("Belly anchors must be supplied in pairs.", nameof(anchors));

        _anchors = anchors;
        _boxTopZ = boxTopZ;
    }

    public double MinimumSlingLength(Point3d cog, HookOffsets hook)
    {
        // Pairs whose anchor A is not below the top are skipped, so with no usable pair the result
        // stays positive infinity.
        var minimum = double.PositiveInfinity;
        foreach (var pair in BuildPairPaths(cog, hook))
            minimum = Math.Min(minimum, pair.MinimumWrappedLength);

        return minimum;
    }

    public double SolveHookEndZ(Point3d cog, double slingLengthMm, HookOffsets hook)
    {
        // The highest solved hook end wins, since it is the tightest pair. If no pair can be
        // solved, negative infinity is returned.
        var hookEndZ = double.NegativeInfinity;
        foreach (var pair in BuildPairPaths(cog, hook))
            if (pair.TrySolveHookEndZ(slingLengthMm, out var solvedZ))
                hookEndZ = Math.Max(hookEndZ, solvedZ);

        return hookEndZ;
    }

    public IReadOnlyList<IReadOnlyList<Point3d>> BuildPolylinePaths(Point3d hookReference, IReadOnlyList<Point3d> hookPoints)
    {
        ArgumentNullException.ThrowIfNull(hookPoints);
        // HookEndIndex returns 0 to 3, so at least four hook points must exist even for a single
        // pair.
        if (hookPoints.Count < 4)
            throw new ArgumentException("Four hook points are required.", nameof(hookPoints));

        var paths = new List<IReadOnlyList<Point3d>>(_anchors.Count / AnchorsPerPair);
        for (var pairIndex = 0; pairIndex < _anchors.Count; pairIndex += AnchorsPerPair)
        {
            var anchorA = _anchors[pairIndex];
            var anchorB = _anchors[pairIndex + AnchorsPerPair - 1];
            // Both anchors must lie strictly below the cargo top, with a 1e-06 tolerance. Pairs
            // that fail are left out, so the result can hold fewer paths than there are pairs.
            if (MathUtils.LessThanOrEqual(_boxTopZ - anchorA.Z, 0.0, 1e-06) ||
                MathUtils.LessThanOrEqual(_boxTopZ - anchorB.Z, 0.0, 1e-06))
                continue;

            // Each anchor takes the hook point for its quadrant around hookReference, so the two
            // ends of a pair can use different hook points.
            var hookEndA = hookPoints[HookEndIndex(anchorA, hookReference)];
            var hookEndB = hookPoints[HookEndIndex(anchorB, hookReference)];

            paths.Add(BuildPairPolylinePath(anchorA, anchorB, hookEndA, hookEndB));
        }

        return paths;
    }

    public SolvedPair SolvePairFromHookEndPlans(Point3d hookEndAPlan, Point3d hookEndBPlan, double slingLengthMm)
    {
        // Only a single pair is supported here, because both hook-end plans are given by the
        // caller.
        if (_anchors.Count != 2)
            throw new InvalidOperationException("Exactly one belly anchor pair is required.");

        if (!BellyPairPath.TryCreateFromHookEndPlans(_anchors[0], _anchors[1], _boxTopZ, hookEndAPlan, hookEndBPlan, out var pair))
            throw new InvalidOperationException("Belly anchors must be below the cargo top.");

        // The reported minimum adds 1 mm because a length equal to MinimumWrappedLength is itself
        // rejected by TrySolveHookEndZ.
        if (!pair.TrySolveHookEndZ(slingLengthMm, out var hookEndZ))
        {
            throw new InvalidOperationException(
                $"Belly sling length is too short for cargo bounding box. Minimum required: {pair.MinimumWrappedLength + 1.0:F0} mm.");
        }

        var hookEndA = new Point3d(hookEndAPlan.X, hookEndAPlan.Y, hookEndZ);
        var hookEndB = new Point3d(hookEndBPlan.X, hookEndBPlan.Y, hookEndZ);
        var pairPath = BuildPairPolylinePath(_anchors[0], _anchors[1], hookEndA, hookEndB);
        return new SolvedPair(hookEndA, hookEndB, pairPath, PolylineLength(pairPath));
    }

    /// <summary>
    /// A lazy iterator: the pairs are rebuilt from cog and hook on every enumeration and are not
    /// cached.
    /// </summary>
    private IEnumerable<BellyPairPath> BuildPairPaths(Point3d cog, HookOffsets hook)
    {
        for (var pairStartIndex = 0; pairStartIndex < _anchors.Count; pairStartIndex += AnchorsPerPair)
        {
            if (BellyPairPath.TryCreate(
                    _anchors[pairStartIndex],
                    _anchors[pairStartIndex + AnchorsPerPair - 1],
                    _boxTopZ,
                    cog,
                    hook,
                    out var pair))
                yield return pair;
        }
    }

    private IReadOnlyList<Point3d> BuildPairPolylinePath(Point3d anchorA, Point3d anchorB, Point3d hookEndA, Point3d hookEndB)
    {
        // Each side of the sling is bent where it meets the cargo top, so each side gets its own
        // crossing point.
        var sideTopA = CalculateSideTopPoint(hookEndA, anchorA);
        var sideTopB = CalculateSideTopPoint(hookEndB, anchorB);

        // Order is hook A, top crossing A, anchor A, the belly pass, anchor B, top crossing B,
        // hook B, so PolylineLength follows the sling end to end.
        return [hookEndA, sideTopA, anchorA, anchorB, sideTopB, hookEndB];
    }

    private Point3d CalculateSideTopPoint(Point3d hookEnd, Point3d anchor)
    {
        var anchorHeightDifference = hookEnd.Z - anchor.Z;
        // t is how far along the line from hook to anchor the height boxTopZ is reached. Example:
        // hook Z 1000, anchor Z 0, top 200 gives t = 0.8, so X lies 80% of the way from the hook
        // to the anchor. When the hook and anchor are level, t = 0 and the hook's X is kept. Y is
        // always taken from the anchor.
        var t = MathUtils.IsZero(anchorHeightDifference) ? 0.0 : (hookEnd.Z - _boxTopZ) / anchorHeightDifference;

        return new Point3d(
            hookEnd.X + t * (anchor.X - hookEnd.X),
            anchor.Y,
            _boxTopZ);
    }

    /// <summary>
    /// Quadrant code: X at or past the reference adds 2 and Y at or past it adds 1. For example, an
    /// anchor with greater X and smaller Y maps to index 2.
    /// </summary>
    private static int HookEndIndex(Point3d anchor, Point3d hookReference) =>
        (anchor.X >= hookReference.X ? 2 : 0) +
        (anchor.Y >= hookReference.Y ? 1 : 0);

    private static double PolylineLength(IReadOnlyList<Point3d> path)
    {
        var length = 0.0;
        for (var i = 1; i < path.Count; i++)
            length += path[i - 1].DistanceTo(path[i]);

        return length;
    }

    public sealed record SolvedPair(Point3d HookEndA, Point3d HookEndB, IReadOnlyList<Point3d> Path, double LengthMm);

    /// <summary>
    /// A value snapshot of one anchor pair. The X offset and the drop below the top come from
    /// anchor A only and are used for both sides; each side keeps its own Y offset.
    /// </summary>
    private readonly struct BellyPairPath
    {
        private const int BinarySearchIterations = 64;
        private readonly double _hookToAnchorOffsetX;
        private readonly double _hookToAnchorAOffsetY;
        private readonly double _hookToAnchorBOffsetY;
        private readonly double _anchorDropBelowBoxTop;
        private readonly double _bellyPassLength;

        public double AnchorZ { get; }

        public double MinimumWrappedLength { get; }

        private BellyPairPath(
            double hookToAnchorOffsetX,
            double hookToAnchorAOffsetY,
            double hookToAnchorBOffsetY,
            double anchorDropBelowBoxTop,
            double bellyPassLength,
            double anchorZ)
        {
            _hookToAnchorOffsetX = hookToAnchorOffsetX;
            _hookToAnchorAOffsetY = hookToAnchorAOffsetY;
            _hookToAnchorBOffsetY = hookToAnchorBOffsetY;
            _anchorDropBelowBoxTop = anchorDropBelowBoxTop;
            _bellyPassLength = bellyPassLength;
            AnchorZ = anchorZ;

            // This is the length when the hook sits exactly at the cargo top: a flat Y run to the
            // top edge, then a slant down to the anchor on each side, plus the belly pass.
            // Example: dx 300, drop 400 gives slants of 500; with |dyA| = |dyB| = 100 and a pass
            // of 2000, the total is 3200.
            var anchorDropLength = Math.Sqrt(hookToAnchorOffsetX * hookToAnchorOffsetX + anchorDropBelowBoxTop * anchorDropBelowBoxTop);
            MinimumWrappedLength = Math.Abs(hookToAnchorAOffsetY) + anchorDropLength + bellyPassLength +
                                   Math.Abs(hookToAnchorBOffsetY) + anchorDropLength;
        }

        public static bool TryCreate(Point3d anchorA, Point3d anchorB, double boxTopZ, Point3d cog, HookOffsets hook, out BellyPairPath pairPath)
        {
            var hookEndA = hook.EndXy(anchorA, cog);
            var hookEndB = hook.EndXy(anchorB, cog);
            return TryCreateFromHookEndPlans(
                anchorA,
                anchorB,
                boxTopZ,
                new Point3d(hookEndA.Item1, hookEndA.Item2, 0.0),
                new Point3d(hookEndB.Item1, hookEndB.Item2, 0.0),
                out pairPath);
        }

        public static bool TryCreateFromHookEndPlans(
            Point3d anchorA,
            Point3d anchorB,
            double boxTopZ,
            Point3d hookEndAPlan,
            Point3d hookEndBPlan,
            out BellyPairPath pairPath)
        {
            // Only anchor A's height is checked here; BuildPolylinePaths separately checks anchor
            // B.
            var anchorDropBelowBoxTop = boxTopZ - anchorA.Z;
            if (MathUtils.LessThanOrEqual(anchorDropBelowBoxTop, 0.0))
            {
                pairPath = default;
                return false;
            }

            pairPath = new BellyPairPath(
                anchorA.X - hookEndAPlan.X,
                anchorA.Y - hookEndAPlan.Y,
                anchorB.Y - hookEndBPlan.Y,
                anchorDropBelowBoxTop,
                Math.Abs(anchorB.Y - anchorA.Y),
                anchorA.Z);
            return true;
        }

        public bool TrySolveHookEndZ(double slingLengthMm, out double hookEndZ)
        {
            // Lengths at or below the minimum cannot reach the top edge, so the call fails and
            // hookEndZ is set to 0.
            if (MathUtils.LessThanOrEqual(slingLengthMm, MinimumWrappedLength))
            {
                hookEndZ = 0.0;
                return false;
            }

            hookEndZ = AnchorZ + SolveHookHeightAboveAnchor(slingLengthMm);
            return true;
        }

        private double SolveHookHeightAboveAnchor(double slingLengthMm)
        {
            // The search runs over hook height above the anchor. The lower bound puts the hook at
            // the cargo top, where the total equals MinimumWrappedLength.
            var lower = _anchorDropBelowBoxTop;
            var upper = FindUpperSearchBound(slingLengthMm);

            // Each step keeps the half in which the total length crosses slingLengthMm. This
            // relies on the total growing with hook height, and 64 halvings shrink the bracket far
            // below a millimetre.
            for (var iteration = 0; iteration < BinarySearchIterations; iteration++)
            {
                var middle = (lower + upper) * 0.5;
                if (TotalSlingLengthForHookHeight(middle) < slingLengthMm)
                    lower = middle;
                else
                    upper = middle;
            }

            return (lower + upper) * 0.5;
        }

        private double FindUpperSearchBound(double targetTotalSlingLength)
        {
            // The search starts at the target length and doubles until the modelled length reaches
            // it, so the bisection bracket contains the answer.
            var upper = targetTotalSlingLength;
            while (MathUtils.LessThan(TotalSlingLengthForHookHeight(upper), targetTotalSlingLength))
                upper *= 2.0;

            return upper;
        }

        private double TotalSlingLengthForHookHeight(double hookHeightAboveAnchor) =>
            SideLengthForHookHeight(_hookToAnchorAOffsetY, hookHeightAboveAnchor) + _bellyPassLength +
            SideLengthForHookHeight(_hookToAnchorBOffsetY, hookHeightAboveAnchor);

        private double SideLengthForHookHeight(double hookToAnchorOffsetY, double hookHeightAboveAnchor)
        {
            // The straight line from the hook to the anchor in X and Z is split at the cargo top.
            // The upper part carries the whole Y offset, and the lower part drops the remaining
            // height to the anchor.
            var tangentZ = hookHeightAboveAnchor - _anchorDropBelowBoxTop;
            var anchorStandZ = _anchorDropBelowBoxTop;
            // X offsets are shared in proportion to height. At the lower bound tangentZ is 0, so
            // the upper part reduces to |Y offset| and the lower part to the full slant, matching
            // MinimumWrappedLength.
            var tangentXOffset = _hookToAnchorOffsetX * tangentZ / hookHeightAboveAnchor;
            var anchorStandXOffset = _hookToAnchorOffsetX * anchorStandZ / hookHeightAboveAnchor;

            var tangentLength = PythagoreanLength(tangentXOffset, hookToAnchorOffsetY, tangentZ);
            var anchorStandLength = PythagoreanLength(anchorStandXOffset, 0.0, anchorStandZ);
            return tangentLength + anchorStandLength;
        }

        private static double PythagoreanLength(double x, double y, double z) =>
            Math.Sqrt(x * x + y * y + z * z);
    }
}
