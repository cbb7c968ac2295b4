/*
 * Turns a Rhino block definition into three flat polyline views, plus millimetre extents and a
 * centre of gravity. BuildProjectionView first scales to mm. CollectDefinition and AddGeometry
 * then walk the definition's visible objects, descending into nested block references with an
 * accumulated transform, and AddOwnedCurve stores transformed copies of curves and brep edges in
 * one shared list. FlattenCurveToPoints reduces each collected curve to points, which grow the
 * extents and are projected into the top, side and aft views. ApplyCog runs last because its
 * fallback reads the extents just set.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils;

/// <summary>
/// Samples instance-definition geometry into three orthographic polyline views (top,
/// side, aft).
/// </summary>
public static class DefinitionGeometryProjector
{
    /// <summary>
    /// Caps both the number of collected curves and the number of polylines emitted per view, which
    /// bounds work and output size for very detailed blocks.
    /// </summary>
    private const int MaxPolylines = 4000;
    /// <summary>
    /// The check in CollectDefinition is depth &gt; MaxDepth and the top definition is depth 0, so
    /// up to six levels are read and deeper references are skipped.
    /// </summary>
    private const int MaxDepth = 5;
    /// <summary>
    /// Curves that are neither polylines nor linear are split into this many equal parameter steps,
    /// giving 51 points.
    /// </summary>
    private const int CurveSampleCount = 50;

    /// <summary>
    /// Samples the block definition's geometry (nested blocks included, depth-bounded)
    /// into top/side/aft polyline views expressed in millimeters. When no geometry can be
    /// sampled, the extents come from the definition's bounding box; returns null when
    /// that bounding box is invalid.
    /// The COG is taken from <paramref name="localCogMeters"/> when it is valid, otherwise
    /// it is the centre of the extents.
    /// </summary>
    public static ObjectGeometryProjection? BuildProjectionView(
        RhinoDoc doc,
        InstanceDefinition definition,
        Point3d? localCogMeters = null
    )
    {
        if (doc == null || definition == null)
        {
            return null;
        }

        // Factor from model units to mm, e.g. 1000 for a model in metres; applied as a uniform
        // scale about the origin so all collected geometry is in mm.
        var scale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
        var transform = Transform.Scale(Point3d.Origin, scale);
        var curves = new List<Curve>();
        try
        {
            // Exceptions are logged, not rethrown, so curves collected before a failure stay in
            // the list and are still projected.
            CollectDefinition(doc, definition, transform, curves, 0);
        }
        catch (Exception ex)
        {
            Logger.Warn($"Failed to collect block geometry for projection: {ex.Message}");
        }

        var projection = new ObjectGeometryProjection();
        var hasGeometry = false;
        // The zero starting values never reach the result when geometry exists, because
        // hasGeometry makes the first sampled point overwrite them.
        double minX = 0,
            minY = 0,
            minZ = 0,
            maxX = 0,
            maxY = 0,
            maxZ = 0;
        foreach (var curve in curves)
        {
            // Each curve adds one polyline to all three views, so checking Top alone keeps the
            // three views the same length.
            if (projection.Top.Polylines.Count >= MaxPolylines)
            {
                break;
            }

            var points = FlattenCurveToPoints(curve);
            // Curves with fewer than two points give no segment and do not affect the extents.
            if (points.Count < 2)
            {
                continue;
            }

            var topPoints = new List<ProjectedPoint>(points.Count);
            var sidePoints = new List<ProjectedPoint>(points.Count);
            var aftPoints = new List<ProjectedPoint>(points.Count);
            foreach (var point in points)
            {
                if (!hasGeometry)
                {
                    minX = maxX = point.X;
                    minY = maxY = point.Y;
                    minZ = maxZ = point.Z;
                    hasGeometry = true;
                }
                else
                {
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                    minZ = Math.Min(minZ, point.Z);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);
                    maxZ = Math.Max(maxZ, point.Z);
                }

                // Top drops Z, side drops Y, aft drops X; e.g. point (100, 20, 5) gives top (100,
                // 20), side (100, 5), aft (20, 5).
                topPoints.Add(new ProjectedPoint(point.X, point.Y));
                sidePoints.Add(new ProjectedPoint(point.X, point.Z));
                aftPoints.Add(new ProjectedPoint(point.Y, point.Z));
            }

            projection.Top.Polylines.Add(topPoints);
            projection.Side.Polylines.Add(sidePoints);
            projection.Aft.Polylines.Add(aftPoints);
        }

        if (!hasGeometry)
        {
            // The bounding box is in model units, so each coordinate is multiplied by scale; e.g.
            // min X of 2.5 in a metre model becomes 2500 mm.
            var bbox = BlockUtils.GetBoundingBoxBlockDefinition(definition, true);
            if (!bbox.IsValid)
            {
                return null;
            }

            minX = bbox.Min.X * scale;
            minY = bbox.Min.Y * scale;
            minZ = bbox.Min.Z * scale;
            maxX = bbox.Max.X * scale;
            maxY = bbox.Max.Y * scale;
            maxZ = bbox.Max.Z * scale;
        }

        projection.MinXMm = minX;
        projection.MinYMm = minY;
        projection.MinZMm = minZ;
        projection.MaxXMm = maxX;
        projection.MaxYMm = maxY;
        projection.MaxZMm = maxZ;
        // Must follow the extent assignments because the fallback COG averages them.
        ApplyCog(projection, localCogMeters);
        return projection;
    }

    /// <summary>
    /// Converts the definition-local COG from meters to mm, or falls back to the centre
    /// of the projection extents when no valid COG is given.
    /// </summary>
    private static void ApplyCog(ObjectGeometryProjection projection, Point3d? localCogMeters)
    {
        // A null or invalid point takes the extents-centre branch; a supplied COG is converted
        // from metres whatever the model unit system is.
        if (localCogMeters is { IsValid: true } cog)
        {
            projection.CogXMm = MathUtils.MetersToMillimeters(cog.X);
            projection.CogYMm = MathUtils.MetersToMillimeters(cog.Y);
            projection.CogZMm = MathUtils.MetersToMillimeters(cog.Z);
        }
        else
        {
            // E.g. X extents 0 and 12000 mm give a COG X of 6000 mm.
            projection.CogXMm = (projection.MinXMm + projection.MaxXMm) / 2.0;
            projection.CogYMm = (projection.MinYMm + projection.MaxYMm) / 2.0;
            projection.CogZMm = (projection.MinZMm + projection.MaxZMm) / 2.0;
        }
    }

    private static void CollectDefinition(
        RhinoDoc doc,
        InstanceDefinition definition,
        Transform transform,
        List<Curve> curves,
        int depth
    )
    {
        if (definition == null || depth > MaxDepth)
        {
            return;
        }

        // A null object array is treated as empty.
        foreach (var obj in definition.GetObjects() ?? Array.Empty<RhinoObject>())
        {
            if (curves.Count >= MaxPolylines)
            {
                return;
            }

            // Only the object's own Visible attribute is checked.
            if (obj?.Geometry == null || !obj.Attributes.Visible)
            {
                continue;
            }

            AddGeometry(doc, obj.Geometry, transform, curves, depth);
        }
    }

    private static void AddGeometry(
        RhinoDoc doc,
        GeometryBase geometry,
        Transform transform,
        List<Curve> curves,
        int depth
    )
    {
        if (geometry is InstanceReferenceGeometry instanceReference)
        {
            var childDefinition = doc.InstanceDefinitions.FindId(instanceReference.ParentIdefId);
            // The reference's placement is applied first, then the outer accumulated transform, so
            // nested geometry lands in the top definition's mm space; a null child definition
            // simply ends this branch.
            CollectDefinition(
                doc,
                childDefinition,
                transform * instanceReference.Xform,
                curves,
                depth + 1
            );
            return;
        }

        if (geometry is Brep brep)
        {
            // Breps contribute only their edge curves as a wireframe; faces are not sampled.
            foreach (var edge in brep.DuplicateEdgeCurves())
            {
                AddOwnedCurve(edge, transform, curves);
            }

            return;
        }

        if (geometry is Curve curve)
        {
            // The curve is duplicated because AddOwnedCurve transforms in place and must not move
            // document geometry.
            AddOwnedCurve(curve.DuplicateCurve(), transform, curves);
        }
    }

    private static void AddOwnedCurve(Curve? curve, Transform transform, List<Curve> curves)
    {
        if (curve == null || curves.Count >= MaxPolylines)
        {
            return;
        }

        curve.Transform(transform);
        curves.Add(curve);
    }

    private static List<Point3d> FlattenCurveToPoints(Curve curve)
    {
        var points = new List<Point3d>();
        if (curve == null)
        {
            return points;
        }

        // Polyline-like curves give their exact vertices without sampling.
        if (curve.TryGetPolyline(out var polyline))
        {
            points.AddRange(polyline);
            return points;
        }

        if (curve.IsLinear())
        {
            points.Add(curve.PointAtStart);
            points.Add(curve.PointAtEnd);
            return points;
        }

        var domain = curve.Domain;
        for (var i = 0; i <= CurveSampleCount; i++)
        {
            // ParameterAt maps a 0..1 fraction into the domain; e.g. domain [0, 10] with i = 25
            // gives 0.5, i.e. parameter 5.
            points.Add(curve.PointAt(domain.ParameterAt(i / (double)CurveSampleCount)));
        }

        return points;
    }
}
