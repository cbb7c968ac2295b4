/*
 * Computes single-crane, one-spreader rigging geometry, with the top spreader's data as the only
 * spreader. The three model classes do the per-case work. This class only gathers their shared
 * inputs and, for tower cargo, checks the tower dimensions before building the tower model.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.CraneRigging.SlingsCalculator;

namespace NorvoDex.Core.Service.CraneRigging;

/// <summary>
/// Single-crane one-spreader geometry: validate, sort lifting points, resolve attachment offsets,
/// then dispatch to the matching rigging model (standard, belly, or tower section).
/// </summary>
public sealed class SingleCraneOneSpreaderRiggingGeometryCalculator : IRiggingGeometryCalculator
{
    public RiggingGeometryResult Calculate(RiggingGeometryInput input)
    {
        OneSpreaderInputValidator.Validate(input);

        IReadOnlyList<Rhino.Geometry.Point3d> liftingPoints =
            OneSpreaderInputValidator.SortLiftingPoints(input.LiftingPoints);

        // The offsets are resolved once before dispatch, so every model gets the same top and
        // bottom attachment offsets. The second argument is the name of the source property.
        AttachmentOffsets topOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(
            input.TopSpreaderData.TopPointOffsetsMm, "TopPointOffsetsMm");
        AttachmentOffsets bottomOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(
            input.TopSpreaderData.BottomPointOffsetsMm, "BottomPointOffsetsMm");

        // Belly handling needs both the flag and a matching cargo type. With belly slings enabled
        // and any other cargo type, the standard model runs, just as it does with the flag off.
        if (input.EnableBellySlings && input.CargoType == CargoType.TowerSection)
            return CalculateTowerSectionBelly(input, liftingPoints, topOffsets, bottomOffsets);

        if (input.EnableBellySlings && input.CargoType == CargoType.Standard)
            return CalculateStandardCargoBelly(input, liftingPoints, topOffsets, bottomOffsets);

        return CalculateStandard(input, liftingPoints, topOffsets, bottomOffsets);
    }

    private static RiggingGeometryResult CalculateStandard(
        RiggingGeometryInput input,
        IReadOnlyList<Rhino.Geometry.Point3d> liftingPoints,
        AttachmentOffsets topOffsets,
        AttachmentOffsets bottomOffsets)
    {
        // The standard model places the single hook with SingleHookOverCogResolver.
        var model = new OneSpreaderStandardModel(new SingleHookOverCogResolver());
        return model.Calculate(input, liftingPoints, topOffsets, bottomOffsets);
    }

    private static RiggingGeometryResult CalculateStandardCargoBelly(
        RiggingGeometryInput input,
        IReadOnlyList<Rhino.Geometry.Point3d> liftingPoints,
        AttachmentOffsets topOffsets,
        AttachmentOffsets bottomOffsets)
    {
        var model = new OneSpreaderStandardBellyModel();
        return model.Calculate(input, liftingPoints, topOffsets, bottomOffsets);
    }

    private static RiggingGeometryResult CalculateTowerSectionBelly(
        RiggingGeometryInput input,
        IReadOnlyList<Rhino.Geometry.Point3d> liftingPoints,
        AttachmentOffsets topOffsets,
        AttachmentOffsets bottomOffsets)
    {
        // These tower checks run only on this path, so tower data may be null on the others, and
        // they throw InvalidOperationException rather than ArgumentException. All four dimensions
        // must be positive, while add-to-length may be zero.
        TowerRiggingData tower = input.TowerData;
        if (tower == null)
            throw new InvalidOperationException("Tower attributes are required for belly slings.");
        if (tower.OdSmallMm <= 0 || tower.OdLargeMm <= 0)
            throw new InvalidOperationException("Tower OD attributes are required for belly slings.");
        if (tower.FrameHeightMm <= 0 || tower.FrameWidthMm <= 0)
            throw new InvalidOperationException("Tower frame dimensions are required for belly slings.");
        if (tower.AddToLengthEachSideMm < 0)
            throw new InvalidOperationException("Tower add-to-length cannot be negative.");

        var model = new OneSpreaderTowerBellyModel(
            tower.OdSmallMm,
            tower.OdLargeMm,
            tower.FrameHeightMm,
            tower.FrameWidthMm,
            tower.AddToLengthEachSideMm);

        return model.Calculate(input, liftingPoints, topOffsets, bottomOffsets);
    }
}
