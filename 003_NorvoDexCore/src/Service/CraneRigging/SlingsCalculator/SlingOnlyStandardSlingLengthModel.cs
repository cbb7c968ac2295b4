/*
 * Models slings that run straight from each anchor to its hook end. MinimumSlingLength and
 * SolveHookEndZ both get the hook end's plan position from HookOffsets.EndXy and work from plan
 * distance alone. The shortest sling over all anchors sets the minimum, and the highest solved
 * hook over all anchors sets the result.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator;

internal sealed class SlingOnlyStandardSlingLengthModel : ISlingLengthModel
{
    private readonly IReadOnlyList<Point3d> _anchors;
    private readonly double _cargoTopZ;

    public SlingOnlyStandardSlingLengthModel(IReadOnlyList<Point3d> anchors, double cargoTopZ)
    {
        _anchors = anchors;
        _cargoTopZ = cargoTopZ;
    }

    public double MinimumSlingLength(Point3d cog, HookOffsets hook)
    {
        var minimum = double.PositiveInfinity;
        foreach (var anchor in _anchors)
        {
            // Anchors above the cargo top add no height, and those below add their drop. Example:
            // plan distance 3000 and a drop of 4000 give 5000.
            var heightAboveTop = Math.Max(0.0, _cargoTopZ - anchor.Z);
            var length = Math.Sqrt(PlanDistanceSq(anchor, cog, hook) + heightAboveTop * heightAboveTop);
            if (length < minimum)
                minimum = length;
        }

        return minimum;
    }

    public double SolveHookEndZ(Point3d cog, double slingLengthMm, HookOffsets hook)
    {
        // Lengths that do not beat the minimum return negative infinity, the same "no solution"
        // value that the belly model uses.
        if (MathUtils.LessThanOrEqual(slingLengthMm, MinimumSlingLength(cog, hook)))
            return double.NegativeInfinity;

        var lengthSquared = slingLengthMm * slingLengthMm;
        var best = double.NegativeInfinity;
        foreach (var anchor in _anchors)
        {
            var planDistanceSq = PlanDistanceSq(anchor, cog, hook);
            // Anchors whose plan distance meets or exceeds the length cannot hang the sling and
            // are skipped.
            if (MathUtils.LessThanOrEqual(lengthSquared, planDistanceSq))
                continue;

            // Vertical rise from Pythagoras. Example: length 5000 with plan distance 3000 puts the
            // hook 4000 above the anchor.
            var hookZ = anchor.Z + Math.Sqrt(lengthSquared - planDistanceSq);
            if (hookZ > best)
                best = hookZ;
        }

        return best;
    }

    private static double PlanDistanceSq(Point3d anchor, Point3d cog, HookOffsets hook)
    {
        var hookEnd = hook.EndXy(anchor, cog);
        var dx = anchor.X - hookEnd.Item1;
        var dy = anchor.Y - hookEnd.Item2;
        return dx * dx + dy * dy;
    }
}
