/*
 * Computes sling-only geometry for two cranes, with no spreader, from exactly four lifting points.
 * The input is checked for a valid cargo COG, a positive sling length and a non-negative
 * tolerance. With belly slings on, Tower Section and Standard cargo go to their own belly models.
 * Otherwise the standard model resolves two hooks over the sorted points, and the hooks, lines and
 * lengths are packed into one result.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.CraneRigging.SlingsCalculator;
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Service.CraneRigging
{
    public sealed class DualCraneSlingsOnlyRiggingGeometryCalculator : IRiggingGeometryCalculator
    {
        public RiggingGeometryResult Calculate(RiggingGeometryInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (input.LiftingPoints == null || input.LiftingPoints.Count != 4)
                throw new ArgumentException("Exactly 4 lifting points are required.", nameof(input));

            var cargoCog = input.CargoCog;
            if (!cargoCog.IsValid) throw new ArgumentException("Cargo COG is required.", nameof(input));
            // Comparisons use a 1e-6 tolerance, so a sling length of 1e-7 counts as zero and is
            // rejected, and a tolerance of -1e-7 is still accepted.
            if (MathUtils.LessThanOrEqual(input.SlingLengthToCargoMm, 0.0, 1e-6))
                throw new ArgumentException("Sling length to cargo must be positive.", nameof(input));
            if (MathUtils.LessThan(input.SlingLengthToleranceMm, 0.0, 1e-6))
                throw new ArgumentException("Sling length tolerance cannot be negative.", nameof(input));

            // The sorted order is what the standard model and the result's LiftingPoints use. Both
            // belly branches are passed input.LiftingPoints in the caller's order instead.
            var sortedLiftingPoints = OneSpreaderInputValidator.SortLiftingPoints(input.LiftingPoints);
            if (input.EnableBellySlings && input.CargoType == CargoType.TowerSection)
            {
                return CalculateTowerSectionBelly(input, input.LiftingPoints);
            }

            if (input.EnableBellySlings && input.CargoType == CargoType.Standard)
            {
                var model = new DualSlingsOnlyStandardBellyModel();
                return model.Calculate(input, input.LiftingPoints);
            }

            // Each hook result carries a hook and its two slings. The result lists hook A's slings
            // before hook B's, in lines and lengths alike, so index i in SlingLines matches index
            // i in SlingLengths.
            var (hookA, hookB) = new DualSlingsOnlyStandardModel().Calculate(input, sortedLiftingPoints);

            return new RiggingGeometryResult
            {
                HookReference = hookA.Hook.Reference,
                HookPoints = hookA.Hook.Points,
                Hooks = new[] { hookA.Hook, hookB.Hook },
                LiftingPoints = sortedLiftingPoints,
                SlingLines = new[] { hookA.LineToA, hookA.LineToB, hookB.LineToA, hookB.LineToB },
                SlingLengths = new[] { hookA.SlingToA, hookA.SlingToB, hookB.SlingToA, hookB.SlingToB }
            };
        }

        /// <summary>
        /// The tower checks match those in the one-spreader calculator, but here the whole tower
        /// record is passed to the model rather than its separate dimensions.
        /// </summary>
        private static RiggingGeometryResult CalculateTowerSectionBelly(
            RiggingGeometryInput input,
            IReadOnlyList<Point3d> liftingPoints)
        {
            var tower = input.TowerData;
            if (tower == null)
                throw new InvalidOperationException("Tower attributes are required for belly slings.");
            if (tower.OdSmallMm <= 0.0 || tower.OdLargeMm <= 0.0)
                throw new InvalidOperationException("Tower OD attributes are required for belly slings.");
            if (tower.FrameHeightMm <= 0.0 || tower.FrameWidthMm <= 0.0)
                throw new InvalidOperationException("Tower frame dimensions are required for belly slings.");
            if (tower.AddToLengthEachSideMm < 0.0)
                throw new InvalidOperationException("Tower add-to-length cannot be negative.");

            var model = new DualSlingsOnlyTowerBellyModel(tower);

            return model.Calculate(input, liftingPoints);
        }
    }
}
