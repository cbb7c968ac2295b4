/*
 * Lays out a rig of one top spreader and two lower spreaders above four cargo lifting points, in a
 * single stateless pass through Calculate. The input is validated, the four points are sorted into
 * left/right and near/far quadrants around their centroid, and each sling's vertical drop is found
 * from its length and horizontal run by Pythagoras. The stacked drops of each lower chain are then
 * tilted in the XZ plane so the chain ends at the top spreader's bottom attachment. The resulting
 * coordinates feed the sling lines, the three spreader placements and the ten shackle placements
 * of the returned result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator
{
    internal sealed class ThreeSpreaderCargoToTopModel
    {
        /// <summary>
        /// Tolerance passed to every MathUtils comparison here, so a value within 1e-6 mm of zero
        /// counts as non-positive.
        /// </summary>
        private const double Epsilon = 1e-6;

        public ThreeSpreaderCargoToTopResult Calculate(RiggingGeometryInput input)
        {
            // Point order does not matter, because the points are classified below by their
            // position relative to the centroid.
            var liftingPoints = input.LiftingPoints;
            if (liftingPoints == null || liftingPoints.Count != 4)
                throw new ArgumentException("Exactly 4 lifting points are required.", nameof(input));

            if (MathUtils.LessThanOrEqual(input.SlingLengthToCargoMm, 0.0, Epsilon))
                throw new ArgumentException("Sling length to cargo must be positive.", nameof(input));

            if (MathUtils.LessThanOrEqual(input.SlingLengthTopToLowerMm, 0.0, Epsilon))
                throw new ArgumentException("Sling length top-to-lower must be positive.", nameof(input));

            if (MathUtils.LessThanOrEqual(input.SlingLengthSpreaderToHookMm, 0.0, Epsilon))
                throw new ArgumentException("Sling length spreader-to-hook must be positive.", nameof(input));

            var topData = input.TopSpreaderData
                ?? throw new ArgumentException("Top spreader data is required.", nameof(input));
            var bottomData = input.LowerSpreaderData
                ?? throw new ArgumentException("Lower spreader data is required.", nameof(input));
            if (MathUtils.LessThanOrEqual(topData.LengthMm, 0.0, Epsilon))
                throw new ArgumentException("Top spreader length must be positive.", nameof(input));
            if (MathUtils.LessThanOrEqual(topData.HeightMm, 0.0, Epsilon))
                throw new ArgumentException("Top spreader height must be positive.", nameof(input));
            if (MathUtils.LessThanOrEqual(bottomData.LengthMm, 0.0, Epsilon))
                throw new ArgumentException("Lower spreader length must be positive.", nameof(input));
            if (MathUtils.LessThanOrEqual(bottomData.HeightMm, 0.0, Epsilon))
                throw new ArgumentException("Lower spreader height must be positive.", nameof(input));

            // Centroid of the four lifting points: it becomes the X/Y axis of the whole rig, and
            // its Z is the base height that all vertical drops are stacked on.
            var center = (liftingPoints[0] + liftingPoints[1] + liftingPoints[2] + liftingPoints[3]) / 4.0;

            // The split uses strict < on the left and >= on the right, so a point exactly on the
            // centroid X counts as right. A 2/2 split is required: points at X = -1000, -1000,
            // 1000, 1000 give centroid X 0 and pass, while X = 0, 0, 0, 4 give centroid 1 and a
            // 3/1 split that fails.
            var left = liftingPoints.Where(p => p.X < center.X).ToList();
            var right = liftingPoints.Where(p => p.X >= center.X).ToList();
            if (left.Count != 2 || right.Count != 2)
                throw new InvalidOperationException("Lifting points are not symmetric about the spreader X axis.");

            // Each side is split again by Y, with strictly below the centroid counted as near.
            // Exactly one point must land in each quadrant, and that single element is what the
            // later [0] reads.
            var leftNear = left.Where(p => p.Y < center.Y).ToList();
            var leftFar = left.Where(p => p.Y >= center.Y).ToList();
            var rightNear = right.Where(p => p.Y < center.Y).ToList();
            var rightFar = right.Where(p => p.Y >= center.Y).ToList();

            if (leftNear.Count != 1 || leftFar.Count != 1 || rightNear.Count != 1 || rightFar.Count != 1)
                throw new InvalidOperationException("Lifting points are not symmetric about the spreader Y axis.");

            // Top spreader offsets are applied along X, while lower spreader offsets are applied
            // along Y, which matches the 90 degree Z rotation given to the lower placements.
            var topTopOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(topData.TopPointOffsetsMm, nameof(topData.TopPointOffsetsMm));
            var topBottomOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(topData.BottomPointOffsetsMm, nameof(topData.BottomPointOffsetsMm));
            var lowerTopOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(bottomData.TopPointOffsetsMm, nameof(bottomData.TopPointOffsetsMm));
            var lowerBottomOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(bottomData.BottomPointOffsetsMm, nameof(bottomData.BottomPointOffsetsMm));

            // Each lower chain starts from the mean X of its two cargo points, and the top
            // spreader's bottom attachments sit at centroid X plus their selected offsets.
            var leftX = (leftNear[0].X + leftFar[0].X) / 2.0;
            var rightX = (rightNear[0].X + rightFar[0].X) / 2.0;
            var topBottomNearX = center.X + topBottomOffsets.Near;
            var topBottomFarX = center.X + topBottomOffsets.Far;

            // A cargo sling's horizontal run is measured in Y only, from the left near cargo point
            // to the lower spreader's near bottom attachment, and this one run is used for all
            // four cargo slings. Example: a 5000 mm sling with a 3000 mm run gives a vertical drop
            // of 4000 mm.
            var transverseRun = Math.Abs(center.Y + lowerBottomOffsets.Near - leftNear[0].Y);
            var cargoVerticalSq = input.SlingLengthToCargoMm * input.SlingLengthToCargoMm - transverseRun * transverseRun;
            if (MathUtils.LessThanOrEqual(cargoVerticalSq, 0.0, Epsilon))
                throw new InvalidOperationException($"Sling length to cargo must be greater than its transverse run (a = {transverseRun:F1} mm).");
            var cargoVertical = Math.Sqrt(cargoVerticalSq);

            // The top-to-lower sling's run is taken as the lower top-point half span, so its drop
            // is sqrt(L² - halfSpan²); the sling is rejected unless it is longer than that run.
            var topToLowerVerticalSq = input.SlingLengthTopToLowerMm * input.SlingLengthTopToLowerMm - lowerTopOffsets.HalfSpan * lowerTopOffsets.HalfSpan;
            if (MathUtils.LessThanOrEqual(topToLowerVerticalSq, 0.0, Epsilon))
                throw new InvalidOperationException($"Sling length top-to-lower must be greater than half lower top-point span (a = {lowerTopOffsets.HalfSpan:F1} mm).");
            var topToLowerVertical = Math.Sqrt(topToLowerVerticalSq);

            // Vertical distance between a lower spreader's bottom and top attachment points: the
            // full height minus the top point drop and the bottom point raise.
            var lowerAttachHeight = bottomData.HeightMm - bottomData.TopPointDropMm - bottomData.BottomPointRaiseMm;
            if (MathUtils.LessThanOrEqual(lowerAttachHeight, 0.0, Epsilon))
                throw new InvalidOperationException($"Lower spreader attach-to-attach height must be positive (H = {lowerAttachHeight:F1} mm).");

            // Each lower chain (cargo drop, lower attach height, top-to-lower drop) is treated as
            // one straight stack of length availableLength. That stack must lean over in XZ by
            // horizontalGap to reach the top spreader's near bottom attachment, so a gap longer
            // than the stack cannot be reached.
            var horizontalGap = topBottomNearX - leftX;
            var availableLength = cargoVertical + lowerAttachHeight + topToLowerVertical;
            if (MathUtils.GreaterThan(Math.Abs(horizontalGap), availableLength, Epsilon))
                throw new InvalidOperationException($"Slings are too short to span the horizontal gap to the top spreader (D = {horizontalGap:F1} mm, available = {availableLength:F1} mm).");

            // Tilt from vertical, with sin = gap / stack length. Example: a 1000 mm gap over a
            // 2000 mm stack gives sin 0.5, a 30 degree tilt and cos of about 0.866; a negative gap
            // leans the other way.
            var sinTilt = horizontalGap / availableLength;
            var cosTilt = Math.Sqrt(1.0 - sinTilt * sinTilt);
            var tiltDeg = Math.Asin(sinTilt) * 180.0 / Math.PI;

            // Points are stacked upward from the centroid Z, each segment adding length·sin in X
            // and length·cos in Z. Because the three sin terms sum to horizontalGap, the left
            // stack ends exactly at topBottomNearX. The right chain mirrors this with the same
            // tilt, stepping in -X.
            var baseZ = center.Z;
            var leftLowerBottomX = leftX + cargoVertical * sinTilt;
            var rightLowerBottomX = rightX - cargoVertical * sinTilt;
            var leftLowerTopX = leftLowerBottomX + lowerAttachHeight * sinTilt;
            var rightLowerTopX = rightLowerBottomX - lowerAttachHeight * sinTilt;
            var lowerBottomZ = baseZ + cargoVertical * cosTilt;
            var lowerTopZ = lowerBottomZ + lowerAttachHeight * cosTilt;
            var topBottomZ = lowerTopZ + topToLowerVertical * cosTilt;
            // The top spreader's base is found by removing the bottom point raise from its bottom
            // attachment height, and its top attachment sits at full height minus the top point
            // drop.
            var topBaseZ = topBottomZ - topData.BottomPointRaiseMm;
            var topAttachZ = topBaseZ + topData.HeightMm - topData.TopPointDropMm;

            // All four lower bottom points share one Z, with one X per side, so near and far
            // differ only in Y; the top spreader's points all lie on centroid Y.
            var leftBottomNear = new Point3d(leftLowerBottomX, center.Y + lowerBottomOffsets.Near, lowerBottomZ);
            var leftBottomFar = new Point3d(leftLowerBottomX, center.Y + lowerBottomOffsets.Far, lowerBottomZ);
            var rightBottomNear = new Point3d(rightLowerBottomX, center.Y + lowerBottomOffsets.Near, lowerBottomZ);
            var rightBottomFar = new Point3d(rightLowerBottomX, center.Y + lowerBottomOffsets.Far, lowerBottomZ);
            var leftTopNear = new Point3d(leftLowerTopX, center.Y + lowerTopOffsets.Near, lowerTopZ);
            var leftTopFar = new Point3d(leftLowerTopX, center.Y + lowerTopOffsets.Far, lowerTopZ);
            var rightTopNear = new Point3d(rightLowerTopX, center.Y + lowerTopOffsets.Near, lowerTopZ);
            var rightTopFar = new Point3d(rightLowerTopX, center.Y + lowerTopOffsets.Far, lowerTopZ);
            var topAttachBottomNear = new Point3d(topBottomNearX, center.Y, topBottomZ);
            var topAttachBottomFar = new Point3d(topBottomFarX, center.Y, topBottomZ);
            var topAttachNear = new Point3d(center.X + topTopOffsets.Near, center.Y, topAttachZ);
            var topAttachFar = new Point3d(center.X + topTopOffsets.Far, center.Y, topAttachZ);

            // The first four lines run from the lower bottom points to the matching cargo points.
            // The last four run from each top spreader bottom attachment to both top points of the
            // lower spreader on its side: near goes to left, far goes to right.
            var slingLines = new List<Line>(8)
            {
                new Line(leftBottomNear, leftNear[0]),
                new Line(leftBottomFar, leftFar[0]),
                new Line(rightBottomNear, rightNear[0]),
                new Line(rightBottomFar, rightFar[0]),
                new Line(topAttachBottomNear, leftTopNear),
                new Line(topAttachBottomNear, leftTopFar),
                new Line(topAttachBottomFar, rightTopNear),
                new Line(topAttachBottomFar, rightTopFar)
            };

            // Spreader centers are at mid-height: the top one sits at centroid X/Y, and each lower
            // one sits half its height above its bottom attachment along the tilted axis, reusing
            // the same sin/cos steps.
            var topCenter = new Point3d(center.X, center.Y, topBaseZ + topData.HeightMm / 2.0);
            var lowerCenterOffset = bottomData.HeightMm / 2.0 - bottomData.BottomPointRaiseMm;
            var lowerCenterZ = lowerBottomZ + lowerCenterOffset * cosTilt;
            var leftLowerCenter = new Point3d(leftLowerBottomX + lowerCenterOffset * sinTilt, center.Y, lowerCenterZ);
            var rightLowerCenter = new Point3d(rightLowerBottomX - lowerCenterOffset * sinTilt, center.Y, lowerCenterZ);

            var topPlacement = new SpreaderPlacement
            {
                Center = topCenter,
                RotationZDeg = 0.0,
                RotationYDeg = 0.0,
                Role = SpreaderRole.Top
            };
            // Lower spreaders are turned 90 degrees about Z so they run along Y, then tilted about
            // Y by the chain tilt. The right one gets the negative angle because its chain leans
            // the opposite way in X.
            var lowerPlacement = new SpreaderPlacement
            {
                Center = leftLowerCenter,
                RotationZDeg = 90.0,
                RotationYDeg = tiltDeg,
                Role = SpreaderRole.Lower
            };
            var lowerPlacement2 = new SpreaderPlacement
            {
                Center = rightLowerCenter,
                RotationZDeg = 90.0,
                RotationYDeg = -tiltDeg,
                Role = SpreaderRole.Lower
            };

            // Shackles are listed per attachment point together with the points its slings run to:
            // each top bottom point fans out to two lower top points, while each lower point links
            // to a single point.
            return new ThreeSpreaderCargoToTopResult
            {
                LiftingPoints = liftingPoints,
                Center = center,
                TopAttachNear = topAttachNear,
                TopAttachFar = topAttachFar,
                TopAttachBottomNear = topAttachBottomNear,
                TopAttachBottomFar = topAttachBottomFar,
                TopAttachZ = topAttachZ,
                TopCenter = topCenter,
                SlingLines = slingLines,
                SpreaderPlacements = new List<SpreaderPlacement> { topPlacement, lowerPlacement, lowerPlacement2 },
                SpreaderShacklePlacements = new List<SpreaderShacklePlacement>
                {
                    SpreaderShacklePlacementBuilder.Create(
                        topPlacement, SpreaderAttachmentLevel.Bottom,
                        topAttachBottomNear,
                        new[] { leftTopNear, leftTopFar }),
                    SpreaderShacklePlacementBuilder.Create(
                        topPlacement, SpreaderAttachmentLevel.Bottom,
                        topAttachBottomFar,
                        new[] { rightTopNear, rightTopFar }),

                    SpreaderShacklePlacementBuilder.Create(
                        lowerPlacement, SpreaderAttachmentLevel.Top,
                        leftTopNear,
                        new[] { topAttachBottomNear }),
                    SpreaderShacklePlacementBuilder.Create(
                        lowerPlacement, SpreaderAttachmentLevel.Top,
                        leftTopFar,
                        new[] { topAttachBottomNear }),
                    SpreaderShacklePlacementBuilder.Create(
                        lowerPlacement, SpreaderAttachmentLevel.Bottom,
                        leftBottomNear,
                        new[] { leftNear[0] }),
                    SpreaderShacklePlacementBuilder.Create(
                        lowerPlacement, SpreaderAttachmentLevel.Bottom,
                        leftBottomFar,
                        new[] { leftFar[0] }),

                    SpreaderShacklePlacementBuilder.Create(
                        lowerPlacement2, SpreaderAttachmentLevel.Top,
                        rightTopNear,
                        new[] { topAttachBottomFar }),
                    SpreaderShacklePlacementBuilder.Create(
                        lowerPlacement2, SpreaderAttachmentLevel.Top,
                        rightTopFar,
                        new[] { topAttachBottomFar }),
                    SpreaderShacklePlacementBuilder.Create(
                        lowerPlacement2, SpreaderAttachmentLevel.Bottom,
                        rightBottomNear,
                        new[] { rightNear[0] }),
                    SpreaderShacklePlacementBuilder.Create(
                        lowerPlacement2, SpreaderAttachmentLevel.Bottom,
                        rightBottomFar,
                        new[] { rightFar[0] })
                }
            };
        }
    }
}
