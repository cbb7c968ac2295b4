/*
 * Collects the cargo, sling, spreader and tower values that rigging geometry is built from, as
 * mutable settings.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class RiggingGeometryInput
{
    public CargoType CargoType { get; set; }
    /// <summary>
    /// Defaults to Unset rather than the origin, so a centre of gravity or box that was never set
    /// can be told apart from a real one.
    /// </summary>
    public Point3d CargoCog { get; set; } = Point3d.Unset;
    public BoundingBox CargoBBox { get; set; } = BoundingBox.Unset;
    public IReadOnlyList<Point3d> LiftingPoints { get; set; } = Array.Empty<Point3d>();
    public double SlingLengthToCargoMm { get; set; }
    public bool EnableSlingsCorrection { get; set; }
    public bool EnableBellySlings { get; set; }
    public double SlingLengthSpreaderToHookMm { get; set; }
    /// <summary>
    /// Spreader and tower data are nullable; null means that stage is not supplied.
    /// </summary>
    public SpreaderRiggingData? TopSpreaderData { get; set; }
    public double SlingLengthTopToLowerMm { get; set; }
    public SpreaderRiggingData? LowerSpreaderData { get; set; }
    public double SlingLengthToleranceMm { get; set; }
    public TowerRiggingData? TowerData { get; set; }
}
