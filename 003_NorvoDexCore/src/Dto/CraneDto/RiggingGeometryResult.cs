/*
 * Holds computed rigging geometry: hook, spreader and lifting points, hook placements, sling lines
 * and paths, spreader and shackle placements, and sling lengths.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class RiggingGeometryResult
{
    public Point3d HookReference { get; set; }
    public Point3d SpreaderCenter { get; set; }
    public double SpreaderYawDeg { get; set; }
    /// <summary>
    /// Every list property starts as an empty array, so a result that was never filled in yields
    /// empty lists rather than null.
    /// </summary>
    public IReadOnlyList<Point3d> HookPoints { get; set; } = Array.Empty<Point3d>();
    public IReadOnlyList<HookPlacement> Hooks { get; set; } = Array.Empty<HookPlacement>();
    public IReadOnlyList<Point3d> SpreaderPoints { get; set; } = Array.Empty<Point3d>();
    public IReadOnlyList<Point3d> LiftingPoints { get; set; } = Array.Empty<Point3d>();
    public IReadOnlyList<Line> SlingLines { get; set; } = Array.Empty<Line>();
    /// <summary>
    /// One point list per sling path, so a sling can be drawn as a polyline rather than a single
    /// line.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Point3d>> SlingPolylinePaths { get; set; } =
        Array.Empty<IReadOnlyList<Point3d>>();
    public IReadOnlyList<SpreaderPlacement> SpreaderPlacements { get; set; } =
        Array.Empty<SpreaderPlacement>();
    public IReadOnlyList<SpreaderShacklePlacement> SpreaderShacklePlacements { get; set; } =
        Array.Empty<SpreaderShacklePlacement>();
    public IReadOnlyList<SlingLengthDetail> SlingLengths { get; set; } = Array.Empty<SlingLengthDetail>();
}
