/*
 * Gives a crane's allowed load for a working radius from a list of radius and load points, and
 * tests a load against that limit using a tolerance of 1e-6.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class LoadChart
{
    private const double Tolerance = 1e-6;

    private readonly IReadOnlyList<LoadChartPoint> _points;

    /// <summary>
    /// Null becomes an empty list. Points are read as sorted by ascending radius and are neither
    /// sorted nor checked.
    /// </summary>
    public LoadChart(IReadOnlyList<LoadChartPoint>? points)
    {
        _points = points ?? Array.Empty<LoadChartPoint>();
    }

    public static readonly LoadChart Unconstrained = new(Array.Empty<LoadChartPoint>());

    public bool IsEmpty => _points.Count == 0;

    public double MaxLoadTonsAt(double radiusMm)
    {
        // An empty chart, such as Unconstrained, returns positive infinity as its limit.
        if (_points.Count == 0)
            return double.PositiveInfinity;

        LoadChartPoint first = _points[0];
        // Radii at or inside the first point take its load; radii beyond the last point get 0.
        if (MathUtils.LessThanOrEqual(radiusMm, first.RadiusMm, Tolerance))
            return first.LoadTons;

        LoadChartPoint last = _points[_points.Count - 1];
        if (MathUtils.GreaterThan(radiusMm, last.RadiusMm, Tolerance))
            return 0.0;

        // Finds the first point whose radius is not below the query and interpolates from the
        // point before it; for example, radius 15000 between points at 10000 and 20000 uses those
        // two.
        for (int i = 1; i < _points.Count; i++)
        {
            LoadChartPoint upper = _points[i];
            if (MathUtils.GreaterThan(radiusMm, upper.RadiusMm, Tolerance))
                continue;

            LoadChartPoint lower = _points[i - 1];
            return MathUtils.Interpolate(lower.RadiusMm, lower.LoadTons, upper.RadiusMm, upper.LoadTons, radiusMm);
        }

        // Fallback when no bound check or loop step returned, as with a one-point chart.
        return last.LoadTons;
    }

    public bool CanLift(double radiusMm, double loadTons)
        => MathUtils.LessThanOrEqual(loadTons, MaxLoadTonsAt(radiusMm), Tolerance);
}
