/*
 * Computes the rigging geometry for two cranes sharing one spreader. Lifting points are validated
 * and sorted first. The spreader's top and bottom attachment offsets are read, and then one of
 * three models is chosen: tower-section belly slings, standard-cargo belly slings, or the plain
 * one-spreader model with a dual vertical hook resolver. The sorted points and both offset sets go
 * unchanged to whichever model is picked, and that model's result is returned as is.
 */
using System;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.CraneRigging.SlingsCalculator;

namespace NorvoDex.Core.Service.CraneRigging
{
    public sealed class DualCraneOneSpreaderRiggingGeometryCalculator : IRiggingGeometryCalculator
    {
        public RiggingGeometryResult Calculate(RiggingGeometryInput input)
        {
            OneSpreaderInputValidator.Validate(input);

            var sortedLiftingPoints = OneSpreaderInputValidator.SortLiftingPoints(input.LiftingPoints);

            // Both offset sets come from TopSpreaderData, the bottom ones included, and they are
            // read before branching, so every path gets the same offsets.
            var topOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(input.TopSpreaderData.TopPointOffsetsMm, "TopPointOffsetsMm");
            var bottomOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(input.TopSpreaderData.BottomPointOffsetsMm, "BottomPointOffsetsMm");

            // Belly slings switch models only for the TowerSection and Standard cargo types. With
            // belly slings enabled and any other cargo type, control falls through to the plain
            // model.
            if (input.EnableBellySlings && input.CargoType == CargoType.TowerSection)
            {
                return CalculateTowerSectionBelly(input, sortedLiftingPoints, topOffsets, bottomOffsets);
            }

            if (input.EnableBellySlings && input.CargoType == CargoType.Standard)
            {
                return CalculateStandardCargoBelly(input, sortedLiftingPoints, topOffsets, bottomOffsets);
            }

            // Used when belly slings are off, or when the cargo type matches neither belly branch.
            return new OneSpreaderStandardModel(new DualVerticalHookResolver()).Calculate(
                input,
                sortedLiftingPoints,
                topOffsets,
                bottomOffsets);
        }

        private static RiggingGeometryResult CalculateStandardCargoBelly(
            RiggingGeometryInput input,
            System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Point3d> liftingPoints,
            AttachmentOffsets topOffsets,
            AttachmentOffsets bottomOffsets)
        {
            var model = new DualCraneOneSpreaderStandardBellyModel();
            return model.Calculate(
                input,
                liftingPoints,
                topOffsets,
                bottomOffsets);
        }

        private static RiggingGeometryResult CalculateTowerSectionBelly(
            RiggingGeometryInput input,
            System.Collections.Generic.IReadOnlyList<Rhino.Geometry.Point3d> liftingPoints,
            AttachmentOffsets topOffsets,
            AttachmentOffsets bottomOffsets)
        {
            // Tower data is checked before the model is built. Both outer diameters and both frame
            // dimensions must be strictly positive, while add-to-length may be zero but not
            // negative. Each failure throws InvalidOperationException.
            var tower = input.TowerData;
            if (tower == null)
                throw new InvalidOperationException("Tower attributes are required for belly slings.");
            if (tower.OdSmallMm <= 0.0 || tower.OdLargeMm <= 0.0)
                throw new InvalidOperationException("Tower OD attributes are required for belly slings.");
            if (tower.FrameHeightMm <= 0.0 || tower.FrameWidthMm <= 0.0)
                throw new InvalidOperationException("Tower frame dimensions are required for belly slings.");
            if (tower.AddToLengthEachSideMm < 0.0)
                throw new InvalidOperationException("Tower add-to-length cannot be negative.");

            var model = new DualCraneOneSpreaderTowerBellyModel(
                tower.OdSmallMm,
                tower.OdLargeMm,
                tower.FrameHeightMm,
                tower.FrameWidthMm,
                tower.AddToLengthEachSideMm);

            return model.Calculate(
                input,
                liftingPoints,
                topOffsets,
                bottomOffsets);
        }
    }
}
