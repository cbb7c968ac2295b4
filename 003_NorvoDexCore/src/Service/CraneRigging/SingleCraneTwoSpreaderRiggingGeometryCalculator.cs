/*
 * Computes single-crane geometry for two spreaders, one over each X half of the cargo, from
 * exactly four lifting points. Each side is treated as one straight chain: the cargo sling's
 * in-plane length, the spreader's attach-to-attach height, and the hook sling's in-plane length.
 * The chain is tilted in the XZ plane so that its horizontal span equals the gap from the
 * cargo-pair X to the lifting-point centroid. The tilt's sine and cosine then place each
 * spreader's lower and upper attachments, and both spreaders are mirrored about the centroid. Hook
 * height is solved separately from the hook sling length and the remaining X gap. The result
 * reports two spreader placements, eight slings and eight shackles, and no single spreader centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.Abstraction;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging
{
    public sealed class SingleCraneTwoSpreaderRiggingGeometryCalculator : IRiggingGeometryCalculator
    {
        public RiggingGeometryResult Calculate(RiggingGeometryInput input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            IReadOnlyList<Point3d> liftingPoints = input.LiftingPoints;
            if (liftingPoints == null || liftingPoints.Count != 4)
                throw new ArgumentException("Exactly 4 lifting points are required.", nameof(input));
            if (input.SlingLengthToCargoMm <= 0)
                throw new ArgumentException("Sling length to cargo must be positive.", nameof(input));
            if (input.SlingLengthSpreaderToHookMm <= 0)
                throw new ArgumentException("Sling length spreader-to-hook must be positive.", nameof(input));

            SpreaderRiggingData lowerSpreaderData = input.LowerSpreaderData ?? throw new ArgumentException("Lower spreader data is required.", nameof(input));
            if (lowerSpreaderData.LengthMm <= 0)
                throw new ArgumentException("Lower spreader length must be positive.", nameof(input));
            if (lowerSpreaderData.HeightMm <= 0)
                throw new ArgumentException("Lower spreader height must be positive.", nameof(input));

            // The centroid of the four lifting points is the reference for splitting the points
            // into quadrants and for the hook's X and Y.
            Point3d spreaderCenter = (liftingPoints[0] + liftingPoints[1] + liftingPoints[2] + liftingPoints[3]) / 4.0;
            // A point whose X equals the centroid X counts as positive. Exactly two points must
            // fall on each side.
            List<Point3d> negativeX = liftingPoints.Where(p => p.X < spreaderCenter.X).ToList();
            List<Point3d> positiveX = liftingPoints.Where(p => p.X >= spreaderCenter.X).ToList();
            if (negativeX.Count != 2 || positiveX.Count != 2)
                throw new InvalidOperationException("Lifting points are not symmetric about the spreader X axis.");

            // Each X half must then split into one point below and one at or above the centroid Y.
            // This lets each lifting point be addressed by its quadrant.
            List<Point3d> negativeXNegativeY = negativeX.Where(p => p.Y < spreaderCenter.Y).ToList();
            List<Point3d> negativeXPositiveY = negativeX.Where(p => p.Y >= spreaderCenter.Y).ToList();
            List<Point3d> positiveXNegativeY = positiveX.Where(p => p.Y < spreaderCenter.Y).ToList();
            List<Point3d> positiveXPositiveY = positiveX.Where(p => p.Y >= spreaderCenter.Y).ToList();
            if (negativeXNegativeY.Count != 1 || negativeXPositiveY.Count != 1
                || positiveXNegativeY.Count != 1 || positiveXPositiveY.Count != 1)
            {
                throw new InvalidOperationException("Lifting points are not symmetric about the spreader Y axis.");
            }

            var topOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(
                lowerSpreaderData.TopPointOffsetsMm,
                nameof(SpreaderRiggingData.TopPointOffsetsMm));
            var bottomOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(
                lowerSpreaderData.BottomPointOffsetsMm,
                nameof(SpreaderRiggingData.BottomPointOffsetsMm));

            // Each side's cargo X is the mean X of its two lifting points.
            double nearCargoX = (negativeXNegativeY[0].X + negativeXPositiveY[0].X) / 2.0;
            double farCargoX = (positiveXNegativeY[0].X + positiveXPositiveY[0].X) / 2.0;

            // Transverse (Y) run of the cargo sling, from the near bottom-offset Y to the (−X, −Y)
            // lifting point.
            double cargoToTopAttachmentDeltaY = Math.Abs(spreaderCenter.Y + bottomOffsets.Near - negativeXNegativeY[0].Y);
            // In-plane length of the cargo sling, sqrt(L² − dy²). Example: L 4000 and dy 500 give
            // sqrt(15,750,000) ≈ 3968.6 mm.
            double supportedTopLength = input.SlingLengthToCargoMm * input.SlingLengthToCargoMm - cargoToTopAttachmentDeltaY * cargoToTopAttachmentDeltaY;
            if (supportedTopLength <= 0)
            {
                throw new InvalidOperationException(
                    $"Sling length to cargo must be greater than its transverse run (a = {cargoToTopAttachmentDeltaY:F1} mm).");
            }
            double cargoToTopAttachmentDeltaX = Math.Sqrt(supportedTopLength);

            CraneHookConfig hookConfig = CraneHookConfigProvider.Get();
            double hookOffsetX = hookConfig.HookPointOffsetXMm;
            double hookOffsetY = hookConfig.HookPointOffsetYMm;
            double hookOffsetZ = hookConfig.HookPointOffsetZMm;
            // Transverse run of the hook sling, taken as the gap between the top half-span and the
            // hook's Y offset.
            double spreaderAttachmentToHookDeltaY = Math.Abs(topOffsets.HalfSpan - hookOffsetY);
            double supportedHookLength = input.SlingLengthSpreaderToHookMm * input.SlingLengthSpreaderToHookMm - spreaderAttachmentToHookDeltaY * spreaderAttachmentToHookDeltaY;
            if (supportedHookLength <= 0)
            {
                throw new InvalidOperationException(
                    $"Sling length spreader-to-hook must be greater than its transverse run (a = {spreaderAttachmentToHookDeltaY:F1} mm).");
            }
            double spreaderAttachmentToHookDeltaX = Math.Sqrt(supportedHookLength);

            // Attach-to-attach height along the spreader. Example: height 1000, top drop 100 and
            // bottom raise 100 give H = 800.
            double spreaderAttachmentToAttachmentHeight = lowerSpreaderData.HeightMm - lowerSpreaderData.TopPointDropMm - lowerSpreaderData.BottomPointRaiseMm;
            if (spreaderAttachmentToAttachmentHeight <= 0)
            {
                throw new InvalidOperationException(
                    $"Lower spreader attach-to-attach height must be positive (H = {spreaderAttachmentToAttachmentHeight:F1} mm).");
            }

            // D is positive because the near cargo X is a mean of points with X below the
            // centroid.
            double spreaderAttachmentToCargoAttachmentRadialDistance = spreaderCenter.X - nearCargoX;
            // Longest horizontal span the chain reaches when laid flat. D beyond this cannot be
            // reached at any tilt.
            double maximumRadialReach = cargoToTopAttachmentDeltaX + spreaderAttachmentToAttachmentHeight + spreaderAttachmentToHookDeltaX;
            if (Math.Abs(spreaderAttachmentToCargoAttachmentRadialDistance) > maximumRadialReach)
            {
                throw new InvalidOperationException(
                    $"Slings are too short to span the horizontal gap from cargo to hook (D = {spreaderAttachmentToCargoAttachmentRadialDistance:F1} mm, available = {maximumRadialReach:F1} mm).");
            }

            // The chain tilts by the angle whose sine is D / reach. Example: D 3000 and reach
            // 3968.6 + 800 + 2000 = 6768.6 give sin ≈ 0.443, about 26.3°, with cos ≈ 0.896.
            double slingSin = spreaderAttachmentToCargoAttachmentRadialDistance / maximumRadialReach;
            double slingCos = Math.Sqrt(1.0 - slingSin * slingSin);
            double slingAngleDeg = Math.Asin(slingSin) * 180.0 / Math.PI;
            double spreaderCenterZ = spreaderCenter.Z;

            // Moving along the tilted chain from each cargo X toward the centroid, the near side
            // adds the X step and the far side subtracts it, mirroring the two spreaders.
            double xTopNear = nearCargoX + cargoToTopAttachmentDeltaX * slingSin;
            double xTopFar = farCargoX - cargoToTopAttachmentDeltaX * slingSin;
            double xBottomNear = xTopNear + spreaderAttachmentToAttachmentHeight * slingSin;
            double xBottomFar = xTopFar - spreaderAttachmentToAttachmentHeight * slingSin;
            // Heights are measured from the lifting-point centroid Z. The lower attachments sit
            // one cargo sling above it, and the upper ones one spreader height higher.
            double zTop = spreaderCenterZ + cargoToTopAttachmentDeltaX * slingCos;
            double zBottom = zTop + spreaderAttachmentToAttachmentHeight * slingCos;
            // X gap from the near upper attachment to the hook point, which is the centroid X plus
            // the hook X offset.
            double xHookDelta = xBottomNear - spreaderCenter.X + hookOffsetX;
            // Vertical rise comes from the hook sling's in-plane length squared minus this X gap
            // squared. The rise is not taken along the chain's tilt.
            double supportedHookVerticalLength = supportedHookLength - xHookDelta * xHookDelta;
            if (supportedHookVerticalLength <= 0)
            {
                throw new InvalidOperationException(
                    "Sling length spreader-to-hook must be greater than the horizontal gap to the hook in Oxz.");
            }
            double hookVerticalGap = Math.Sqrt(supportedHookVerticalLength);
            double hookZ = zBottom + hookVerticalGap - hookOffsetZ;

            // The hook hangs over the centroid at the solved height, with zero yaw.
            Point3d hookReference = new Point3d(spreaderCenter.X, spreaderCenter.Y, hookZ);
            IReadOnlyList<Point3d> hookPoints = HookPointCalculator.Calculate(hookReference, 0.0);

            // The lower attachments (zTop) use the bottom offsets for Y, and the upper ones
            // (zBottom) use the top offsets. The near-X pair uses the near X values and the far-X
            // pair uses the far ones.
            Point3d topAttachNear = new Point3d(xTopNear, spreaderCenter.Y + bottomOffsets.Near, zTop);
            Point3d topAttachFar = new Point3d(xTopNear, spreaderCenter.Y + bottomOffsets.Far, zTop);
            Point3d topAttachBottomNear = new Point3d(xTopFar, spreaderCenter.Y + bottomOffsets.Near, zTop);
            Point3d topAttachBottomFar = new Point3d(xTopFar, spreaderCenter.Y + bottomOffsets.Far, zTop);
            Point3d bottomAttachNear = new Point3d(xBottomNear, spreaderCenter.Y + topOffsets.Near, zBottom);
            Point3d bottomAttachFar = new Point3d(xBottomNear, spreaderCenter.Y + topOffsets.Far, zBottom);
            Point3d bottomAttachBottomNear = new Point3d(xBottomFar, spreaderCenter.Y + topOffsets.Near, zBottom);
            Point3d bottomAttachBottomFar = new Point3d(xBottomFar, spreaderCenter.Y + topOffsets.Far, zBottom);

            // Four cargo slings, one per lifting-point quadrant, followed by four hook slings.
            // Hook points 0 and 1 serve the near-X spreader, and 2 and 3 serve the far-X one.
            var slingLines = new List<Line>(8)
            {
                new Line(topAttachNear, negativeXNegativeY[0]),
                new Line(topAttachFar, negativeXPositiveY[0]),
                new Line(topAttachBottomNear, positiveXNegativeY[0]),
                new Line(topAttachBottomFar, positiveXPositiveY[0]),
                new Line(bottomAttachNear, hookPoints[0]),
                new Line(bottomAttachFar, hookPoints[1]),
                new Line(bottomAttachBottomNear, hookPoints[2]),
                new Line(bottomAttachBottomFar, hookPoints[3])
            };

            // Distance along the spreader from the lower attachment to mid-height. Example: height
            // 1000 and bottom raise 100 give 400.
            double thicknessCenterZ = lowerSpreaderData.HeightMm / 2.0 - lowerSpreaderData.BottomPointRaiseMm;
            double centerZ = zTop + thicknessCenterZ * slingCos;
            // Both centres step this distance along the tilted chain from their lower attachments,
            // so they share one Z.
            var lowerSpreaderCenter = new Point3d(xTopNear + thicknessCenterZ * slingSin, spreaderCenter.Y, centerZ);
            var higherSpreaderCenter = new Point3d(xTopFar - thicknessCenterZ * slingSin, spreaderCenter.Y, centerZ);
            // The near-X spreader is turned 90° about Z and pitched by +angle.
            var lowerSpreader = new SpreaderPlacement
            {
                Center = lowerSpreaderCenter,
                RotationZDeg = 90.0,
                RotationYDeg = slingAngleDeg,
                Role = SpreaderRole.Lower
            };
            // The far-X spreader mirrors it with −angle, and both get Role Lower here.
            var upperSpreader = new SpreaderPlacement
            {
                Center = higherSpreaderCenter,
                RotationZDeg = 90.0,
                RotationYDeg = -slingAngleDeg,
                Role = SpreaderRole.Lower
            };
            // There are two spreaders, so the single-spreader centre is Unset and SpreaderPoints
            // is empty. Each spreader gets Bottom-level shackles toward the cargo and Top-level
            // shackles toward the hook.
            return new RiggingGeometryResult
            {
                HookReference = hookReference,
                HookPoints = hookPoints,
                SpreaderCenter = Point3d.Unset,
                SpreaderPoints = Array.Empty<Point3d>(),
                LiftingPoints = liftingPoints,
                SlingLines = slingLines,
                SpreaderPlacements = new[] { lowerSpreader, upperSpreader },
                SpreaderShacklePlacements = new[]
                {
                    SpreaderShacklePlacementBuilder.Create(
                        lowerSpreader,
                        SpreaderAttachmentLevel.Bottom,
                        topAttachNear,
                        negativeXNegativeY[0]),
                    SpreaderShacklePlacementBuilder.Create(
                        lowerSpreader,
                        SpreaderAttachmentLevel.Bottom,
                        topAttachFar,
                        negativeXPositiveY[0]),
                    SpreaderShacklePlacementBuilder.Create(
                        lowerSpreader,
                        SpreaderAttachmentLevel.Top,
                        bottomAttachNear,
                        hookPoints[0]),
                    SpreaderShacklePlacementBuilder.Create(
                        lowerSpreader,
                        SpreaderAttachmentLevel.Top,
                        bottomAttachFar,
                        hookPoints[1]),
                    SpreaderShacklePlacementBuilder.Create(
                        upperSpreader,
                        SpreaderAttachmentLevel.Bottom,
                        topAttachBottomNear,
                        positiveXNegativeY[0]),
                    SpreaderShacklePlacementBuilder.Create(
                        upperSpreader,
                        SpreaderAttachmentLevel.Bottom,
                        topAttachBottomFar,
                        positiveXPositiveY[0]),
                    SpreaderShacklePlacementBuilder.Create(
                        upperSpreader,
                        SpreaderAttachmentLevel.Top,
                        bottomAttachBottomNear,
                        hookPoints[2]),
                    SpreaderShacklePlacementBuilder.Create(
                        upperSpreader,
                        SpreaderAttachmentLevel.Top,
                        bottomAttachBottomFar,
                        hookPoints[3])
                },
                Hooks = new[] { new HookPlacement { Reference = hookReference, Points = hookPoints } }
            };
        }
    }
}
