/*
 * Places one top spreader over four lifting points and works out every attachment point, sling
 * line and sling length for that rigging. The spreader axis runs in plan from the midpoint of
 * lifting points 0–1 to the midpoint of points 2–3. The two bottom attachment points sit on that
 * axis and SlingMath lifts them to one shared Z, and the top attachment points follow from the
 * spreader's dimensions. Hook placement and the top slings come from the injected IHookResolver,
 * whose Resolve result must be passed back into its two Build methods. Lengths are checked against
 * the tolerance unless slings correction is on, and the result is packed into one
 * RiggingGeometryResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using NorvoDex.Core.Validators;
using Rhino.Geometry;
using MathUtils = NorvoDex.Core.Utils.MathUtils;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator
{
    /// <summary>
    /// Builds geometry for one-spreader plan configs. Hook points come from the hook resolver;
    /// the bottom attachment Z comes from a shared Euclidean sling length to every lifting point.
    /// </summary>
    internal sealed class OneSpreaderStandardModel
    {
        /// <summary>
        /// Holds no per-call state of its own, so one instance can serve repeated Calculate calls.
        /// </summary>
        private readonly IHookResolver _hookResolver;

        public OneSpreaderStandardModel(IHookResolver hookResolver)
        {
            _hookResolver = hookResolver ?? throw new ArgumentNullException(nameof(hookResolver));
        }

        /// <summary>
        /// Needs at least four lifting points and uses only indices 0–3: points 0–1 hang from the
        /// near bottom point and 2–3 from the far one. Offsets are signed distances along the
        /// spreader axis from the plan reference point computed below.
        /// </summary>
        public RiggingGeometryResult Calculate(
            RiggingGeometryInput input,
            IReadOnlyList<Point3d> liftingPoints,
            AttachmentOffsets topOffsets,
            AttachmentOffsets bottomOffsets)
        {
            SpreaderRiggingData topSpreader = input.TopSpreaderData;

            double lpPairAMidX = (liftingPoints[0].X + liftingPoints[1].X) / 2.0;
            double lpPairAMidY = (liftingPoints[0].Y + liftingPoints[1].Y) / 2.0;
            double lpPairBMidX = (liftingPoints[2].X + liftingPoints[3].X) / 2.0;
            double lpPairBMidY = (liftingPoints[2].Y + liftingPoints[3].Y) / 2.0;

            // If the two pair midpoints coincide in plan, Atan2 below has no direction to measure,
            // so no spreader axis exists.
            if (MathUtils.IsZero(lpPairBMidX - lpPairAMidX) && MathUtils.IsZero(lpPairBMidY - lpPairAMidY))
                throw new ArgumentException("Lifting point pair midpoints are too close to define spreader direction.", nameof(input));

            // Plan angle from pair A to pair B. Example: midpoints (0,0) and (0,1000) give yaw
            // π/2, so the axis points along +Y.
            double spreaderYaw = Math.Atan2(lpPairBMidY - lpPairAMidY, lpPairBMidX - lpPairAMidX);

            Vector3d axialCargoDir = new Vector3d(
                Math.Cos(spreaderYaw),
                Math.Sin(spreaderYaw),
                0.0);
            // The axial direction turned +90° in plan; the two unit vectors form the plan frame
            // used to place every spreader point.
            Vector3d lateralCargoDir = new Vector3d(
                -Math.Sin(spreaderYaw),
                Math.Cos(spreaderYaw),
                0.0);

            Point3d lpCentroid =
                (liftingPoints[0]
                 + liftingPoints[1]
                 + liftingPoints[2]
                 + liftingPoints[3]) / 4.0;

            Point3d cargoReferencePoint = input.CargoCog;

            // Axial coordinate of the plan reference: the lifting-point centroid projected onto
            // the axis, then moved back by bottomOffsets.Midpoint. The lateral coordinate below
            // comes from the cargo COG instead, so the spreader is centred on the lifting points
            // along its axis but sits over the COG across it.
            double cargoAlongMid =
                lpCentroid.X * axialCargoDir.X
                + lpCentroid.Y * axialCargoDir.Y
                - bottomOffsets.Midpoint;

            double cargoLateral =
                cargoReferencePoint.X * lateralCargoDir.X
                + cargoReferencePoint.Y * lateralCargoDir.Y;

            // Turns the (axial, lateral) pair back into world X/Y. Example: yaw π/2 gives axial
            // (0,1) and lateral (-1,0); centroid (500,2000), Midpoint 0 and COG (450,1900) give
            // along 2000 and lateral -450, so the reference is (450,2000).
            double bottomCargoX =
                cargoAlongMid * axialCargoDir.X
                + cargoLateral * lateralCargoDir.X;

            double bottomCargoY =
                cargoAlongMid * axialCargoDir.Y
                + cargoLateral * lateralCargoDir.Y;

            // Z is 0 here because only the plan distances of these points feed the shared Z solve;
            // the real Z is set once that solve has run.
            Point3d bottomNear = new Point3d(
                bottomCargoX + bottomOffsets.Near * axialCargoDir.X,
                bottomCargoY + bottomOffsets.Near * axialCargoDir.Y,
                0.0);

            Point3d bottomFar = new Point3d(
                bottomCargoX + bottomOffsets.Far * axialCargoDir.X,
                bottomCargoY + bottomOffsets.Far * axialCargoDir.Y,
                0.0);

            // All four bottom slings share one attachment Z, the highest any of them needs, so the
            // other slings come out no shorter than the input length.
            double sharedBottomZ = SlingMath.SolveSharedAttachZ(
                new[]
                {
                    (SlingMath.PlanDistance(bottomNear, liftingPoints[0]), liftingPoints[0].Z),
                    (SlingMath.PlanDistance(bottomNear, liftingPoints[1]), liftingPoints[1].Z),
                    (SlingMath.PlanDistance(bottomFar, liftingPoints[2]), liftingPoints[2].Z),
                    (SlingMath.PlanDistance(bottomFar, liftingPoints[3]), liftingPoints[3].Z),
                },
                input.SlingLengthToCargoMm,
                "sling to cargo");

            // Rebuilds both bottom points at the solved Z; these, not bottomNear/bottomFar, are
            // used for the lengths, lines and shackles.
            Point3d bottomNearPoint = new Point3d(bottomNear.X, bottomNear.Y, sharedBottomZ);
            Point3d bottomFarPoint = new Point3d(bottomFar.X, bottomFar.Y, sharedBottomZ);

            // Example: shared bottom Z 4000 and BottomPointRaiseMm 50 give topZ 3950; HeightMm 400
            // and TopPointDropMm 60 then put the top attachment points at Z 4290, and the spreader
            // centre below gets Z 4150.
            double topZ = sharedBottomZ - topSpreader.BottomPointRaiseMm;
            double bottomZ = topZ + topSpreader.HeightMm - topSpreader.TopPointDropMm;

            // The top points use the same plan reference and axis as the bottom ones, so all four
            // spreader points lie on one line in plan.
            Point3d topNear = new Point3d(
                bottomCargoX + topOffsets.Near * axialCargoDir.X,
                bottomCargoY + topOffsets.Near * axialCargoDir.Y,
                bottomZ);

            Point3d topFar = new Point3d(
                bottomCargoX + topOffsets.Far * axialCargoDir.X,
                bottomCargoY + topOffsets.Far * axialCargoDir.Y,
                bottomZ);

            var hookContext = new HookResolveContext
            {
                UpperAttachPoints = new[] { topNear, topFar },
                Yaw = spreaderYaw,
                Input = input
            };

            // Resolve has to run first, because both build calls take its hooks together with the
            // same context.
            IReadOnlyList<HookPlacement> hooks = _hookResolver.Resolve(hookContext);
            var topSlings = _hookResolver.BuildTopSlings(hookContext, hooks);

            // Lengths are full 3D distances from the shared-Z points, so they can differ from the
            // input length; that difference is what the tolerance check measures.
            var slingLengthDetails = new List<SlingLengthDetail>
            {
                new SlingLengthDetail { Role = SlingRole.BottomNearFront, LengthMm = bottomNearPoint.DistanceTo(liftingPoints[0]), InputLengthMm = input.SlingLengthToCargoMm },
                new SlingLengthDetail { Role = SlingRole.BottomNearBack, LengthMm = bottomNearPoint.DistanceTo(liftingPoints[1]), InputLengthMm = input.SlingLengthToCargoMm },
                new SlingLengthDetail { Role = SlingRole.BottomFarFront, LengthMm = bottomFarPoint.DistanceTo(liftingPoints[2]), InputLengthMm = input.SlingLengthToCargoMm },
                new SlingLengthDetail { Role = SlingRole.BottomFarBack, LengthMm = bottomFarPoint.DistanceTo(liftingPoints[3]), InputLengthMm = input.SlingLengthToCargoMm },
            };
            slingLengthDetails.AddRange(_hookResolver.BuildTopSlingLengths(hookContext, hooks));

            // With correction enabled, lengths off the input are accepted here and only reported
            // in SlingLengths.
            if (!input.EnableSlingsCorrection)
                SlingLengthToleranceValidator.ThrowIfExceeded(slingLengthDetails, input.SlingLengthToleranceMm);

            // Bottom slings come first, in lifting-point order, followed by whatever lines the
            // resolver built for the top.
            List<Line> lines =
            [
                new Line(bottomNearPoint, liftingPoints[0]),
                new Line(bottomNearPoint, liftingPoints[1]),
                new Line(bottomFarPoint, liftingPoints[2]),
                new Line(bottomFarPoint, liftingPoints[3]),
            ];

            lines.AddRange(topSlings);

            // The centre Z is halfway up the body, which spans topZ to topZ + HeightMm; the yaw is
            // stored in degrees.
            var topSpreaderPlacement = new SpreaderPlacement
            {
                Center = new Point3d(
                    bottomCargoX,
                    bottomCargoY,
                    topZ + topSpreader.HeightMm / 2.0),
                RotationZDeg = spreaderYaw * 180.0 / Math.PI,
                RotationYDeg = 0.0,
                Role = SpreaderRole.Top,
            };

            // Uses exact Point3d equality, so it only finds lines whose From is the same
            // topNear/topFar value passed to the resolver through UpperAttachPoints.
            Point3d[] topSlingPoints = topSlings
                .Where(line => line.From == topNear)
                .Select(line => line.To)
                .ToArray();

            Point3d[] topSlingPoints2 = topSlings
                .Where(line => line.From == topFar)
                .Select(line => line.To)
                .ToArray();


            // Needs at least one hook; the first hook fills the single-hook fields, and the full
            // list goes into Hooks.
            return new RiggingGeometryResult
            {
                HookReference = hooks[0].Reference,
                HookPoints = hooks[0].Points,
                Hooks = hooks,
                SpreaderCenter = topSpreaderPlacement.Center,
                SpreaderPoints =
                [
                    topNear,
                    topFar,
                    bottomNearPoint,
                    bottomFarPoint,
                ],
                SpreaderYawDeg = topSpreaderPlacement.RotationZDeg,
                SpreaderPlacements = [topSpreaderPlacement],
                SpreaderShacklePlacements =
                [
                    SpreaderShacklePlacementBuilder.Create(
                        topSpreaderPlacement,
                        SpreaderAttachmentLevel.Top,
                        topNear,
                        topSlingPoints),
                    SpreaderShacklePlacementBuilder.Create(
                        topSpreaderPlacement,
                        SpreaderAttachmentLevel.Top,
                        topFar,
                        topSlingPoints2),
                    SpreaderShacklePlacementBuilder.Create(
                        topSpreaderPlacement,
                        SpreaderAttachmentLevel.Bottom,
                        bottomNearPoint,
                        [liftingPoints[0], liftingPoints[1]]),
                    SpreaderShacklePlacementBuilder.Create(
                        topSpreaderPlacement,
                        SpreaderAttachmentLevel.Bottom,
                        bottomFarPoint,
                        [liftingPoints[2], liftingPoints[3]])
                ],
                LiftingPoints = liftingPoints,
                SlingLines = lines,
                SlingLengths = slingLengthDetails,
            };
        }
    }
}
