/*
 * Rigs one top spreader over cargo carried in belly slings, where each bottom spreader point holds
 * a loop wrapped around a circle of the cargo section instead of slings to lifting points. The
 * spreader axis is fixed along world X through the cargo COG X, and the near belly circle's centre
 * supplies Y. The TowerSectionBellySlingLengthModel gives the circle geometry, the attachment Z,
 * the loop paths and the loop lengths. The hook Z is solved in closed form from the
 * spreader-to-hook length. Straight top slings go into SlingLines and the loops into
 * SlingPolylinePaths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using NorvoDex.Core.Validators;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator
{
    /// <summary>
    /// Builds geometry for one-spreader tower-section belly-sling plan configs.
    /// Bottom loop endpoints are solved from a shared Euclidean sling length to the cargo.
    /// </summary>
    internal sealed class OneSpreaderTowerBellyModel
    {
        /// <summary>
        /// Number of arc segments handed to BuildLoopPath for each belly loop.
        /// </summary>
        private const int BellyArcSegments = 48;
        /// <summary>
        /// Built once from the section and frame dimensions and shared by every Calculate call on
        /// this instance.
        /// </summary>
        private readonly TowerSectionBellySlingLengthModel _bellySlingModel;

        public OneSpreaderTowerBellyModel(
            double odSmallMm,
            double odLargeMm,
            double frameHeightMm,
            double frameWidthMm,
            double addToLengthEachSideMm)
        {
            _bellySlingModel = new TowerSectionBellySlingLengthModel(
                odSmallMm,
                odLargeMm,
                frameHeightMm,
                frameWidthMm,
                addToLengthEachSideMm);
        }

        /// <summary>
        /// The liftingPoints are only passed through to the result; the bottom geometry comes from
        /// the cargo bounding box and COG.
        /// </summary>
        public RiggingGeometryResult Calculate(
            RiggingGeometryInput input,
            IReadOnlyList<Point3d> liftingPoints,
            AttachmentOffsets topOffsets,
            AttachmentOffsets bottomOffsets)
        {
            SpreaderRiggingData topSpreader = input.TopSpreaderData;
            BoundingBox cargoBBox = input.CargoBBox;

            // The belly circles are derived from this box, so without a valid box there is no
            // geometry to wrap the slings around.
            if (!cargoBBox.IsValid)
                throw new InvalidOperationException("Cargo bounding box is required for belly slings.");

            Point3d cargoBBoxCenter = cargoBBox.Center;

            // The plan axis is world X: the near and far stations are the COG X moved by the
            // signed bottom offsets, and neither the yaw nor the COG Y is used.
            double cargoReferenceX = input.CargoCog.X;
            double bottomNearX = cargoReferenceX + bottomOffsets.Near;
            double bottomFarX = cargoReferenceX + bottomOffsets.Far;

            // The station points carry the box centre Y and Z 0; only their position is used to
            // find the section circle at that station.
            BellyCircle nearCircle = ResolveBellyCircle(
                new Point3d(bottomNearX, cargoBBoxCenter.Y, 0.0),
                cargoBBox);

            BellyCircle farCircle = ResolveBellyCircle(
                new Point3d(bottomFarX, cargoBBoxCenter.Y, 0.0),
                cargoBBox);

            // Each circle gets its own attachment Z for the input loop length; the higher one is
            // shared, so the other loop comes out longer than the input.
            double sharedAttachmentZ = Math.Max(
                _bellySlingModel.SolveAttachmentZ(
                    nearCircle.Center,
                    nearCircle.Radius,
                    input.SlingLengthToCargoMm,
                    attachmentHalfSpanMm: 0.0),
                _bellySlingModel.SolveAttachmentZ(
                    farCircle.Center,
                    farCircle.Radius,
                    input.SlingLengthToCargoMm,
                    attachmentHalfSpanMm: 0.0));

            // Both bottom points and all top geometry use one Y, which is only consistent when the
            // two circle centres line up within 1e-6.
            if (!MathUtils.Equals(nearCircle.Center.Y, farCircle.Center.Y, 1e-6))
                throw new InvalidOperationException("Cargo near and far center are not equal.");

            double cargoCenterY = nearCircle.Center.Y;

            Point3d bottomNear = new Point3d(bottomNearX, cargoCenterY, sharedAttachmentZ);
            Point3d bottomFar = new Point3d(bottomFarX, cargoCenterY, sharedAttachmentZ);

            // Same spreader stacking as the standard model: the body spans topZ to topZ +
            // HeightMm, and the top attachment points sit at bottomZ.
            double topZ = sharedAttachmentZ - topSpreader.BottomPointRaiseMm;
            double bottomZ = topZ + topSpreader.HeightMm - topSpreader.TopPointDropMm;

            Point3d topNear = new Point3d(
                cargoReferenceX + topOffsets.Near,
                cargoCenterY,
                bottomZ);

            Point3d topFar = new Point3d(
                cargoReferenceX + topOffsets.Far,
                cargoCenterY,
                bottomZ);

            // The hook is centred at topOffsets.Midpoint along X and gets its Z from the
            // spreader-to-hook length.
            Point3d hookReference = SolveHookReference(
                cargoReferenceX + topOffsets.Midpoint,
                cargoCenterY,
                bottomZ,
                topOffsets,
                input.SlingLengthSpreaderToHookMm);

            // A yaw of 0 keeps the hook points aligned with the world-X spreader axis.
            IReadOnlyList<Point3d> hookPoints = HookPointCalculator.Calculate(hookReference, 0.0);

            // The loops start from the already raised bottom points, so the path reflects the
            // shared Z and not each circle's own solve.
            IReadOnlyList<Point3d> bellyNearLoop = _bellySlingModel.BuildLoopPath(
                bottomNear,
                nearCircle.Center,
                nearCircle.Radius,
                BellyArcSegments,
                0.0);

            IReadOnlyList<Point3d> bellyFarLoop = _bellySlingModel.BuildLoopPath(
                bottomFar,
                farCircle.Center,
                farCircle.Radius,
                BellyArcSegments,
                0.0);

            List<SlingLengthDetail> slingLengthDetails = BuildSlingLengths(
                input,
                topNear,
                topFar,
                bottomNear,
                bottomFar,
                hookPoints,
                nearCircle,
                farCircle);

            // With correction enabled, lengths off the input are accepted here and only reported.
            if (!input.EnableSlingsCorrection)
                SlingLengthToleranceValidator.ThrowIfExceeded(slingLengthDetails, input.SlingLengthToleranceMm);

            // Only the four straight top slings are lines; the belly loops are returned separately
            // as polyline paths.
            var lines = new List<Line>(4)
            {
                new Line(topNear, hookPoints[0]),
                new Line(topNear, hookPoints[1]),
                new Line(topFar, hookPoints[2]),
                new Line(topFar, hookPoints[3]),
            };

            // RotationZDeg is 0 because the spreader axis is world X.
            var topSpreaderPlacement = new SpreaderPlacement
            {
                Center = new Point3d(
                    cargoReferenceX,
                    cargoCenterY,
                    topZ + topSpreader.HeightMm / 2.0),
                RotationZDeg = 0.0,
                RotationYDeg = 0.0,
                Role = SpreaderRole.Top,
            };

            // There is one hook, so HookReference/HookPoints and the single Hooks entry all
            // describe the same placement.
            return new RiggingGeometryResult
            {
                HookReference = hookReference,
                HookPoints = hookPoints,
                SpreaderCenter = topSpreaderPlacement.Center,
                SpreaderPoints = [topNear, topFar, bottomNear, bottomFar],
                SpreaderPlacements = [topSpreaderPlacement],
                SpreaderShacklePlacements =
                [
                    SpreaderShacklePlacementBuilder.Create(
                        topSpreaderPlacement,
                        SpreaderAttachmentLevel.Top,
                        topNear,
                        [hookPoints[0], hookPoints[1]]),
                    SpreaderShacklePlacementBuilder.Create(
                        topSpreaderPlacement,
                        SpreaderAttachmentLevel.Top,
                        topFar,
                        [hookPoints[2], hookPoints[3]]),
                    SpreaderShacklePlacementBuilder.Create(
                        topSpreaderPlacement,
                        SpreaderAttachmentLevel.Bottom,
                        bottomNear,
                        [bellyNearLoop[1], bellyNearLoop[bellyNearLoop.Count - 2]]),
                    SpreaderShacklePlacementBuilder.Create(
                        topSpreaderPlacement,
                        SpreaderAttachmentLevel.Bottom,
                        bottomFar,
                        [bellyFarLoop[1], bellyFarLoop[bellyFarLoop.Count - 2]]),
                ],
                LiftingPoints = liftingPoints,
                SlingLines = lines,
                SlingPolylinePaths = [bellyNearLoop, bellyFarLoop],
                SlingLengths = slingLengthDetails,
                Hooks =
                [
                    new HookPlacement
                    {
                        Reference = hookReference,
                        Points = hookPoints
                    }
                ],
            };
        }

        /// <summary>
        /// Returns four entries: the near and far belly loops, then one top sling per side.
        /// </summary>
        private List<SlingLengthDetail> BuildSlingLengths(
            RiggingGeometryInput input,
            Point3d topNear,
            Point3d topFar,
            Point3d bottomNear,
            Point3d bottomFar,
            IReadOnlyList<Point3d> hookPoints,
            BellyCircle nearCircle,
            BellyCircle farCircle)
        {
            // Must equal the number of assignments below; a further entry needs this raised first,
            // or the span index runs past its end.
            const int detailCount = 4;
            var detailsList = new List<SlingLengthDetail>(detailCount);
            // SetCount makes the list's Count 4 so AsSpan covers all four slots and writes through
            // the span land in the list. The list must not be resized while the span is in use.
            System.Runtime.InteropServices.CollectionsMarshal.SetCount(detailsList, detailCount);
            Span<SlingLengthDetail> details = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(detailsList);

            int index = 0;
            // Whole loop length around the circle at the raised attachment Z, compared with the
            // same input length used for the Z solve.
            details[index++] = new SlingLengthDetail
            {
                Role = SlingRole.BellyNear,
                LengthMm = _bellySlingModel.TotalLoopLengthForAttachmentZ(
                    bottomNear,
                    nearCircle.Center,
                    nearCircle.Radius,
                    attachmentHalfSpanMm: 0.0),
                InputLengthMm = input.SlingLengthToCargoMm,
            };

            details[index++] = new SlingLengthDetail
            {
                Role = SlingRole.BellyFar,
                LengthMm = _bellySlingModel.TotalLoopLengthForAttachmentZ(
                    bottomFar,
                    farCircle.Center,
                    farCircle.Radius,
                    attachmentHalfSpanMm: 0.0),
                InputLengthMm = input.SlingLengthToCargoMm,
            };

            // Only hook points 0 and 2 are measured, one per top attachment point.
            details[index++] = new SlingLengthDetail
            {
                Role = SlingRole.TopNear,
                LengthMm = topNear.DistanceTo(hookPoints[0]),
                InputLengthMm = input.SlingLengthSpreaderToHookMm,
            };

            details[index++] = new SlingLengthDetail
            {
                Role = SlingRole.TopFar,
                LengthMm = topFar.DistanceTo(hookPoints[2]),
                InputLengthMm = input.SlingLengthSpreaderToHookMm,
            };

            return detailsList;
        }

        /// <summary>
        /// Centre comes from the station point and box; the radius is then read at that centre.
        /// </summary>
        private BellyCircle ResolveBellyCircle(Point3d stationPoint, BoundingBox bbox)
        {
            Point3d center = _bellySlingModel.GetCircleCenter(stationPoint, bbox);
            double radius = _bellySlingModel.GetRadiusAtPoint(center, bbox);
            return new BellyCircle(center, radius);
        }

        /// <summary>
        /// Closed-form hook Z: each top sling spans a plan offset of (HookPointOffsetXMm -
        /// HalfSpan, HookPointOffsetYMm) and must have the given length.
        /// </summary>
        private static Point3d SolveHookReference(
            double referenceX,
            double referenceY,
            double topAttachZ,
            AttachmentOffsets topOffsets,
            double slingLengthSpreaderToHookMm)
        {
            CraneHookConfig hookConfig = CraneHookConfigProvider.Get();
            double hookPointOffsetX = hookConfig.HookPointOffsetXMm;
            double hookPointOffsetY = hookConfig.HookPointOffsetYMm;
            // Example: offset X 600, HalfSpan 1500 and offset Y 1200 give (-900)² + 1200² =
            // 2,250,000, so the horizontal distance is 1500 mm.
            double horizontalToHookSquared = (hookPointOffsetX - topOffsets.HalfSpan) * (hookPointOffsetX - topOffsets.HalfSpan)
                                             + hookPointOffsetY * hookPointOffsetY;
            double horizontalToHook = Math.Sqrt(horizontalToHookSquared);

            // A length at or below the horizontal distance (within 1e-6) would leave nothing under
            // the square root for a vertical leg.
            if (MathUtils.LessThanOrEqual(slingLengthSpreaderToHookMm, horizontalToHook, 1e-6))
            {
                throw new InvalidOperationException(
                    $"Sling length spreader-to-hook must be greater than horizontal distance to hook points (a = {horizontalToHook:F1} mm).");
            }

            // Continuing the example: a 2500 mm sling gives √(6,250,000 − 2,250,000) = 2000 mm.
            double verticalDropFromAttach =
                Math.Sqrt(slingLengthSpreaderToHookMm * slingLengthSpreaderToHookMm - horizontalToHookSquared);

            // The vertical leg is added to the top attachment Z, then the hook point offset Z is
            // taken off to get the reference; in the example, topAttachZ + 2000 −
            // HookPointOffsetZMm.
            return new Point3d(
                referenceX,
                referenceY,
                topAttachZ + verticalDropFromAttach - hookConfig.HookPointOffsetZMm);
        }

        /// <summary>
        /// Immutable pairing of a belly circle's centre and radius, so one station's values travel
        /// together.
        /// </summary>
        private readonly struct BellyCircle
        {
            public BellyCircle(Point3d center, double radius)
            {
                Center = center;
                Radius = radius;
            }

            public Point3d Center { get; }

            public double Radius { get; }
        }
    }
}
