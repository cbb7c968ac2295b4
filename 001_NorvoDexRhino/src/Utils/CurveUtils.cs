/*
 * Lazily yields a copy of each Brep edge curve; a null Brep yields nothing and null duplicates are
 * skipped.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils;

public static class CurveUtils
{
    public static IEnumerable<Curve> GetEdgeCurves(Brep? brep)
    {
        if (brep is null)
            yield break;

        foreach (var edge in brep.Edges)
        {
            if (edge.DuplicateCurve() is { } crv)
                yield return crv;
        }
    }
}
