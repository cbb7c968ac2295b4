/*
 * Builds lashing records for one cargo block instance from the objects inside its definition.
 * Chains are taken from linear curves and stoppers from nested block instances, and each kind is
 * recognised by its ObjectSourceKey user string. Chain geometry is moved into world coordinates by
 * the cargo's instance transform and passed to LashingChainGeometryCalculator. Stopper directions
 * use the cargo transform combined with the stopper's own transform. Every list is sorted with the
 * same key, and GetLashingInputs sorts the joined chain and stopper lists again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Service.Cargo;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

using StringComparer = System.StringComparer;

namespace NorvoDex.Rhino.Service;

public sealed class LashingCargoInfoService : ILashingCargoInfoService
{
    private const string ChainLashType = "Chain";
    private const double ChainDefaultLoadCapacity = 80.0;
    private const string StopperLashType = "Stopper";
    private const double StopperDefaultLoadCapacity = 160.0;

    public IReadOnlyList<SyncedLashingData> GetLashingInputs(RhinoObject cargo)
    {
        // The list is sorted again after joining. Because "Chain" sorts before "Stopper" with
        // ordinal ignore-case comparison, all chains come first.
        return OrderLashingDataList(
            GetLashingChains(cargo)
                .Concat(GetLashingStoppers(cargo)));
    }

    public IReadOnlyList<SyncedLashingData> GetLashingChains(RhinoObject cargo)
    {
        if (cargo is not InstanceObject cargoInstance)
            return Array.Empty<SyncedLashingData>();

        var objectsInsideBlock = cargoInstance.InstanceDefinition?.GetObjects();
        if (objectsInsideBlock == null || objectsInsideBlock.Length == 0)
            return Array.Empty<SyncedLashingData>();

        var cargoTransform = cargoInstance.InstanceXform;
        var lashings = new List<SyncedLashingData>();
        foreach (var objectInsideBlock in objectsInsideBlock)
        {
            // Row numbers count only accepted chains, starting at 1 in block-definition order.
            // After the sort a row number may no longer match its position in the list.
            if (TryCreateLashingData(objectInsideBlock, cargoTransform, lashings.Count + 1, out var lashingData))
            {
                lashings.Add(lashingData);
            }
        }

        return OrderLashingDataList(lashings);
    }

    public IReadOnlyList<SyncedLashingData> GetLashingStoppers(RhinoObject cargo)
    {
        if (cargo is not InstanceObject cargoInstance)
            return Array.Empty<SyncedLashingData>();

        var objectsInsideBlock = cargoInstance.InstanceDefinition?.GetObjects();
        if (objectsInsideBlock == null || objectsInsideBlock.Length == 0)
            return Array.Empty<SyncedLashingData>();

        var cargoTransform = cargoInstance.InstanceXform;
        var stoppers = new List<SyncedLashingData>();
        foreach (var objectInsideBlock in objectsInsideBlock)
        {
            if (TryCreateStopperData(objectInsideBlock, cargoTransform, out var stopperData))
            {
                stoppers.Add(stopperData);
            }
        }

        return OrderLashingDataList(stoppers);
    }

    private static bool TryCreateLashingData(
        RhinoObject? sourceObject,
        Transform cargoTransform,
        int rowNumber,
        out SyncedLashingData? lashingData)
    {
        lashingData = null;
        if (sourceObject is null)
            return false;

        if (!IsLashingLineObject(sourceObject))
            return false;

        if (!TryGetWorldLinePoints(sourceObject.Geometry, cargoTransform, out var firstPoint, out var secondPoint))
            return false;

        if (!LashingChainGeometryCalculator.TryCalculate(firstPoint, secondPoint, out var geometryCalculation))
            return false;

        lashingData = new SyncedLashingData(
            sourceObject.Id,
            ChainLashType,
            rowNumber,
            ChainDefaultLoadCapacity,
            geometryCalculation.TransverseDirection,
            geometryCalculation.LongitudinalDirection,
            MathUtils.Round(geometryCalculation.VerticalAngle, 1),
            MathUtils.Round(geometryCalculation.HorizontalAngle, 1),
            0);
        return true;
    }

    private static bool TryCreateStopperData(RhinoObject? sourceObject, Transform cargoTransform, out SyncedLashingData? stopperData)
    {
        stopperData = null;
        if (sourceObject is not InstanceObject stopperInstance)
            return false;

        if (!IsStopperObject(stopperInstance))
            return false;

        // The stopper's instance transform is relative to the cargo block, so applying the cargo
        // transform afterwards gives its placement in the world.
        var directionCalculation = LashingStopperDirectionCalculator.ResolveDirection(cargoTransform * stopperInstance.InstanceXform);

        // A positive "strength in kN" value overrides the default of 160. A missing value or one
        // that is zero or less falls back to the default.
        var hasMaxLoadCapacity = TryReadStopperMaxLoadCapacity(stopperInstance, out var sourceMaxLoadCapacity);
        var maxLoadCapacity = hasMaxLoadCapacity ? sourceMaxLoadCapacity : StopperDefaultLoadCapacity;

        stopperData = new SyncedLashingData(
            stopperInstance.Id,
            StopperLashType,
            0,
            maxLoadCapacity,
            directionCalculation.TransverseDirection,
            directionCalculation.LongitudinalDirection,
            0.0,
            directionCalculation.Beta,
            0.0);
        return true;
    }

    private static bool TryReadStopperMaxLoadCapacity(RhinoObject stopper, out double maxLoadCapacity)
    {
        // The double.MinValue fallback keeps a missing value from passing the greater-than-zero
        // test.
        maxLoadCapacity = stopper.GetDouble("strength in kN", double.MinValue);
        return maxLoadCapacity > 0;
    }

    private static bool IsLashingLineObject(RhinoObject rhinoObject)
    {
        // Null attributes or a missing key give null here, and the comparison then fails. The
        // match is case-sensitive.
        var objectSource = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
        if (string.Equals(
                objectSource,
                "CreateLashingStep",
                StringComparison.Ordinal))
            return true;

        if (string.Equals(
                objectSource,
                "InsertChainsStep",
                StringComparison.Ordinal))
            return true;

        return false;
    }

    private static bool IsStopperObject(RhinoObject rhinoObject)
    {
        var objectSource = rhinoObject.Attributes?.GetUserString("ObjectSourceKey");
        return string.Equals(
            objectSource,
            "InsertStopperStep",
            StringComparison.Ordinal);
    }

    private static SyncedLashingData[] OrderLashingDataList(IEnumerable<SyncedLashingData> lashings)
    {
        // Sorts by type, then by transverse and longitudinal direction, capacity and distance, so
        // the output order does not depend on the order of objects in the block.
        return lashings
            .OrderBy(lashing => lashing.LashType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(lashing => lashing.TransverseDirection)
            .ThenBy(lashing => lashing.LongitudinalDirection)
            .ThenBy(lashing => lashing.MaxLoadCapacity)
            .ThenBy(lashing => lashing.Distance)
            .ToArray();
    }

    private static bool TryGetWorldLinePoints(
        GeometryBase? geometry,
        Transform cargoTransform,
        out Point3d firstPoint,
        out Point3d secondPoint)
    {
        firstPoint = Point3d.Unset;
        secondPoint = Point3d.Unset;
        // Rejects curves that are not straight, and rejects any line no longer than ZeroTolerance,
        // because both cases have no usable direction. This check runs before the transform, in
        // block coordinates.
        if (geometry is not Curve curve)
            return false;

        if (!curve.IsLinear())
            return false;

        firstPoint = curve.PointAtStart;
        secondPoint = curve.PointAtEnd;
        if (firstPoint.DistanceTo(secondPoint) <= RhinoMath.ZeroTolerance)
            return false;

        // The identity check only skips unneeded work, since the result would be the same.
        if (!cargoTransform.IsIdentity)
        {
            firstPoint.Transform(cargoTransform);
            secondPoint.Transform(cargoTransform);
        }

        return true;
    }
}
