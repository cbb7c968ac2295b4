/*
 * Builds dual-crane geometry for one level spreader that carries two belly slings looped around
 * the cargo bounding box. The bottom attachments lie on the cargo centre-of-gravity line, offset
 * along X. Their common height is the higher of the two heights solved from the sling length, and
 * the spreader's top attachment points are stacked above them. DualVerticalHookResolver places the
 * two hooks and their top slings from those top points. Loop and top sling lengths are collected
 * and, unless sling correction is enabled, checked against the input tolerance before the result
 * is assembled.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Validators;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator
{
    internal sealed class DualCraneOneSpreaderStandardBellyModel
    {
        /// <summary>
        /// Solves attachment height, loop path and loop length against the cargo box for both belly
        /// slings.
        /// </summary>
        private readonly StandardCargoBellySlingLengthModel _bellySlingModel = new StandardCargoBellySlingLengthModel();

        public RiggingGeometryResult Calculate(
            RiggingGeometryInput input,
            IReadOnlyList<Point3d> liftingPoints,
            AttachmentOffsets topOffsets,
            AttachmentOffsets bottomOffsets)
        {
            var spreaderData = input.TopSpreaderData
                ?? throw new InvalidOperationException("Invalid spreader data!");

            // Belly loops wrap the cargo box, so without a valid box there is nothing to solve
            // against.
            BoundingBox cargoBbox = input.CargoBBox;
            if (!cargoBbox.IsValid)
                throw new InvalidOperationException("Cargo bounding box is required for belly slings.");

            var xOffset = input.CargoCog.X;
            var yOffset = input.CargoCog.Y;

            // The ground points fix only X and Y at the centre-of-gravity offsets; their Z is
            // solved next.
            Point3d nearAttachGround = new Point3d(
                xOffset + bottomOffsets.Near,
                yOffset,
                0);
            Point3d farAttachGround = new Point3d(
                xOffset + bottomOffsets.Far,
                yOffset,
                0);
            // The higher of the two solved heights is used so that both attachments share one
            // level. The side that solved lower is lifted, and its loop length is recomputed below
            // and checked against the input length.
            double attachmentZ = Math.Max(
                _bellySlingModel.SolveAttachmentZ(nearAttachGround, cargoBbox, input.SlingLengthToCargoMm),
                _bellySlingModel.SolveAttachmentZ(farAttachGround, cargoBbox, input.SlingLengthToCargoMm));
            Point3d nearAttach = new Point3d(nearAttachGround.X, nearAttachGround.Y, attachmentZ);
            Point3d farAttach = new Point3d(farAttachGround.X, farAttachGround.Y, attachmentZ);
            // The spreader's lower edge sits BottomPointRaiseMm below the attachments, and the top
            // points sit a spreader height above that edge, less TopPointDropMm. Example:
            // attachment Z 3000, raise 100, height 1000 and drop 100 give 2900 and 3800.
            double bottomAttachmentsZ = attachmentZ - spreaderData.BottomPointRaiseMm;
            double ringHeight = bottomAttachmentsZ + spreaderData.HeightMm - spreaderData.TopPointDropMm;
            Point3d hookPoint0 = new Point3d(
              xOffset + topOffsets.Near,
              yOffset,
              ringHeight);
            Point3d hookPoint1 = new Point3d(
                xOffset + topOffsets.Far,
                yOffset,
                ringHeight);
            // The points next to each path's ends give the two leg directions for that belly
            // sling's shackle.
            IReadOnlyList<Point3d> nearPath = _bellySlingModel.BuildLoopPath(nearAttach, cargoBbox);
            IReadOnlyList<Point3d> farPath = _bellySlingModel.BuildLoopPath(farAttach, cargoBbox);
            // Centred at mid-height above the lower edge, with no rotation.
            var spreaderPlacement = new SpreaderPlacement
            {
                Center = new Point3d(xOffset, yOffset, bottomAttachmentsZ + spreaderData.HeightMm / 2.0),
                RotationZDeg = 0.0,
                RotationYDeg = 0.0,
                Role = SpreaderRole.Top
            };

            // Both hooks are resolved from the two top points at zero yaw.
            var hookResolver = new DualVerticalHookResolver();
            var resolveContext = new HookResolveContext
            {
                UpperAttachPoints = new[] { hookPoint0, hookPoint1 },
                Yaw = 0.0,
                Input = input,
            };
            // The first hook also fills the result's single HookReference and HookPoints.
            IReadOnlyList<HookPlacement> hooks = hookResolver.Resolve(resolveContext);
            IReadOnlyList<Line> topSlingLines = hookResolver.BuildTopSlings(resolveContext, hooks);
            // Belly loop lengths come first, followed by the resolver's top sling lengths.
            var slingLengths = new List<SlingLengthDetail>
                {
                    new SlingLengthDetail
                    {
                        Role = SlingRole.BellyNear,
                        LengthMm = _bellySlingModel.TotalLoopLengthForAttachmentZ(nearAttach, cargoBbox),
                        InputLengthMm = input.SlingLengthToCargoMm
                    },
                    new SlingLengthDetail
                    {
                        Role = SlingRole.BellyFar,
                        LengthMm = _bellySlingModel.TotalLoopLengthForAttachmentZ(farAttach, cargoBbox),
                        InputLengthMm = input.SlingLengthToCargoMm
                    }
                };
            slingLengths.AddRange(hookResolver.BuildTopSlingLengths(resolveContext, hooks));
            // With correction enabled, length differences beyond tolerance are allowed through.
            if (!input.EnableSlingsCorrection)
                SlingLengthToleranceValidator.ThrowIfExceeded(slingLengths, input.SlingLengthToleranceMm);

            // SlingLines holds only the top slings; the belly loops are reported as polylines. The
            // shackles read the first two top slings' ends.
            return new RiggingGeometryResult
            {
                HookReference = hooks[0].Reference,
                HookPoints = hooks[0].Points,
                Hooks = hooks,
                SpreaderCenter = spreaderPlacement.Center,
                SpreaderPoints = new[] { hookPoint0, hookPoint1, nearAttach, farAttach },
                SpreaderYawDeg = spreaderPlacement.RotationZDeg,
                SpreaderPlacements = new[] { spreaderPlacement },
                SpreaderShacklePlacements = new[]
                {
                    SpreaderShacklePlacementBuilder.Create(
                        spreaderPlacement,
                        SpreaderAttachmentLevel.Top,
                        hookPoint0,
                        topSlingLines[0].To),
                    SpreaderShacklePlacementBuilder.Create(
                        spreaderPlacement,
                        SpreaderAttachmentLevel.Top,
                        hookPoint1,
                        topSlingLines[1].To),
                    SpreaderShacklePlacementBuilder.Create(
                        spreaderPlacement,
                        SpreaderAttachmentLevel.Bottom,
                        nearAttach,
                        nearPath[1],
                        nearPath[nearPath.Count - 2]),
                    SpreaderShacklePlacementBuilder.Create(
                        spreaderPlacement,
                        SpreaderAttachmentLevel.Bottom,
                        farAttach,
                        farPath[1],
                        farPath[farPath.Count - 2])
                },
                LiftingPoints = liftingPoints,
                SlingLines = topSlingLines,
                SlingPolylinePaths = new[] { nearPath, farPath },
                SlingLengths = slingLengths
            };
        }
    }
}
