/*
 * Holds input checks and lifting-point ordering. The one-spreader calculator uses both, and the
 * dual-crane two-spreader calculator uses the ordering alone. Validate throws on the first rule
 * that fails, while SortLiftingPoints only reorders points and expects them to have been checked
 * already.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging;

/// <summary>
/// Shared input checks and lifting-point ordering for one-spreader crane rigging.
/// </summary>
internal static class OneSpreaderInputValidator
{
    /// <summary>
    /// Requires TopSpreaderData. The checks run in order and the first failure throws, so only one
    /// message is reported at a time.
    /// </summary>
    public static void Validate(RiggingGeometryInput input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (input.LiftingPoints == null || input.LiftingPoints.Count != 4)
            throw new ArgumentException("Exactly 4 lifting points are required.", nameof(input));
        if (!input.CargoCog.IsValid)
            throw new ArgumentException("Cargo COG is required.", nameof(input));
        if (MathUtils.LessThanOrEqual(input.SlingLengthToCargoMm, 0))
            throw new ArgumentException("Sling length to cargo must be positive.", nameof(input));
        if (MathUtils.LessThanOrEqual(input.SlingLengthSpreaderToHookMm, 0))
            throw new ArgumentException("Sling length spreader-to-hook must be positive.", nameof(input));

        SpreaderRiggingData spreader = input.TopSpreaderData
            ?? throw new ArgumentException("Top spreader data is required.", nameof(input));
        if (MathUtils.LessThanOrEqual(spreader.LengthMm, 0))
            throw new ArgumentException("Spreader length must be positive.", nameof(input));
        if (MathUtils.LessThanOrEqual(spreader.HeightMm, 0))
            throw new ArgumentException("Spreader height must be positive.", nameof(input));
        if (MathUtils.LessThan(spreader.TopPointDropMm, 0) || MathUtils.LessThan(spreader.BottomPointRaiseMm, 0))
            throw new ArgumentException("Spreader attachment offsets cannot be negative.", nameof(input));
        // A tolerance of zero is accepted.
        if (MathUtils.LessThan(input.SlingLengthToleranceMm, 0))
            throw new ArgumentException("Sling length tolerance cannot be negative.", nameof(input));
    }

    /// <summary>
    /// Returns a new four-point list in which each input pair, (0,1) and (2,3), is ordered by
    /// ascending Y. The two pairs are never compared with each other, and X is never read. Example:
    /// Y values 500, -500, -200 and 300 give the order given[1], given[0], given[2], given[3]. When
    /// two Y values are equal, the given order is kept, and entries past index 3 are dropped.
    /// </summary>
    public static List<Point3d> SortLiftingPoints(IReadOnlyList<Point3d> given)
    {
        var liftingPoints = new List<Point3d>(4);
        liftingPoints.Add(given[0].Y <= given[1].Y ? given[0] : given[1]);
        liftingPoints.Add(given[0].Y <= given[1].Y ? given[1] : given[0]);
        liftingPoints.Add(given[2].Y <= given[3].Y ? given[2] : given[3]);
        liftingPoints.Add(given[2].Y <= given[3].Y ? given[3] : given[2]);
        return liftingPoints;
    }
}
