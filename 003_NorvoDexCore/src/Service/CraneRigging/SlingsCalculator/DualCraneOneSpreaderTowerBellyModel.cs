/*
 * Computes the rigging geometry for a tower section lifted by two cranes through one spreader,
 * with a belly sling looped around the cargo at a near and a far station. The belly circles are
 * resolved at both stations first. Their solved attachment heights set one common bottom level,
 * and the spreader, top attachments and top slings are stacked above it. Top hooks and slings come
 * from DualVerticalHookResolver, and the belly and top sling lengths are collected for one
 * tolerance check before the result is assembled. The only held state is the tower section model
 * built in the constructor.
 */
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using NorvoDex.Core.Validators;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator
{
    internal sealed class DualCraneOneSpreaderTowerBellyModel
    {
        /// <summary>
        /// Segment count passed to BuildLoopPath for both the near and the far loop.
        /// </summary>
        private const int BellyArcSegments = 48;
        /// <summary>
        /// Built once in the constructor and reused by every belly calculation of this instance for
        /// circles, heights, paths and lengths.
        /// </summary>
        private readonly TowerSectionBellySlingLengthModel _bellySlingModel;

        /// <summary>
        /// The dimensions, in millimetres, are passed to the tower section model as given.
        /// </summary>
        public DualCraneOneSpreaderTowerBellyModel(double odSmallMm, double odLargeMm, double frameHeightMm, double frameWidthMm, double addToLengthEachSideMm)
        {
            _bellySlingModel = new TowerSectionBellySlingLengthModel(
                odSmallMm,
                odLargeMm,
                frameHeightMm,
                frameWidthMm,
                addToLengthEachSideMm);
        }

        /// <summary>
        /// Requires a valid cargo bounding box. It reads spreader data, the COG and the sling input
        /// from input, and passes liftingPoints through to the result without using them in the
        /// geometry. Top and bottom offsets are X distances from the COG, so both stations and the
        /// spreader lie along world X.
        /// </summary>
        public RiggingGeometryResult Calculate(RiggingGeometryInput input, IReadOnlyList<Point3d> liftingPoints, AttachmentOffsets topOffsets, AttachmentOffsets bottomOffsets)
        {
            SpreaderRiggingData spreader = input.TopSpreaderData;
            BoundingBox cargoBox = input.CargoBBox;
            if (!cargoBox.IsValid)
            {
                throw new InvalidOperationException("Cargo bounding box is required for belly slings.");
            }

            double cogX = input.CargoCog.X;
            // The stations are placed on world X relative to the COG. For example, a cogX of 1000
            // with offsets of -2000 and 2000 puts the near station at -1000 and the far station at
            // 3000.
            double nearX = cogX + bottomOffsets.Near;
            double farX = cogX + bottomOffsets.Far;
            // The circle is looked up from a plan station at the cargo box centre Y and Z 0.
            BellyCircle nearCircle = ResolveBellyCircle(new Point3d(nearX, cargoBox.Center.Y, 0), cargoBox);
            BellyCircle farCircle = ResolveBellyCircle(new Point3d(farX, cargoBox.Center.Y, 0), cargoBox);
            // Both loops must end at one spreader level, so the higher of the two solved
            // attachment heights is used. The side whose own solution was lower gets its real loop
            // length recomputed below, and that length is checked against the input length.
            double bottomAttachmentZ = Math.Max(
                _bellySlingModel.SolveAttachmentZ(nearCircle.Center, nearCircle.Radius, input.SlingLengthToCargoMm),
                _bellySlingModel.SolveAttachmentZ(farCircle.Center, farCircle.Radius, input.SlingLengthToCargoMm));

            // Both bottom attachments share a single Y, which holds only if the two circle centres
            // agree within 1E-06.
            if (!MathUtils.Equals(nearCircle.Center.Y, farCircle.Center.Y, 1E-06))
            {
                throw new InvalidOperationException("Cargo near and far center are not equal.");
            }

            double bellyCenterY = nearCircle.Center.Y;
            var bottomNearAttach = new Point3d(nearX, bellyCenterY, bottomAttachmentZ);
            var bottomFarAttach = new Point3d(farX, bellyCenterY, bottomAttachmentZ);
            // Example: bottomAttachmentZ 5000, BottomPointRaiseMm 100, HeightMm 800 and
            // TopPointDropMm 100 give spreaderCenterZ 4900 and spreaderTopZ 5600. The placement
            // centre below sits half the height above spreaderCenterZ, at 5300.
            double spreaderCenterZ = bottomAttachmentZ - spreader.BottomPointRaiseMm;
            double spreaderTopZ = spreaderCenterZ + spreader.HeightMm - spreader.TopPointDropMm;
            var topNearAttach = new Point3d(cogX + topOffsets.Near, bellyCenterY, spreaderTopZ);
            var topFarAttach = new Point3d(cogX + topOffsets.Far, bellyCenterY, spreaderTopZ);

            // The paths are built from the shared attachment height, so they reflect the level
            // chosen above rather than each side's own solution.
            IReadOnlyList<Point3d> bellyPathNear = _bellySlingModel.BuildLoopPath(bottomNearAttach, nearCircle.Center, nearCircle.Radius, BellyArcSegments);
            IReadOnlyList<Point3d> bellyPathFar = _bellySlingModel.BuildLoopPath(bottomFarAttach, farCircle.Center, farCircle.Radius, BellyArcSegments);

            // The spreader is placed unrotated, centred on the COG X and the belly centre Y.
            var spreaderPlacement = new SpreaderPlacement
            {
                Center = new Point3d(cogX, bellyCenterY, spreaderCenterZ + spreader.HeightMm / 2.0),
                RotationZDeg = 0,
                RotationYDeg = 0,
                Role = SpreaderRole.Top
            };

            // The resolver receives only the two top attachment points and zero yaw. The code
            // below takes hooks[0] as the reference hook and pairs slings[0] and slings[1] with
            // the near and far top shackles, so it relies on that order.
            DualVerticalHookResolver hookResolver = new DualVerticalHookResolver();
            HookResolveContext hookResolveContext = new HookResolveContext
            {
                UpperAttachPoints = new[] { topNearAttach, topFarAttach },
                Yaw = 0,
                Input = input
            };
            IReadOnlyList<HookPlacement> hooks = hookResolver.Resolve(hookResolveContext);
            IReadOnlyList<Line> slings = hookResolver.BuildTopSlings(hookResolveContext, hooks);
            var sling = new List<SlingLengthDetail>
            {
                new SlingLengthDetail
                {
                    Role = SlingRole.BellyNear,
                    LengthMm = _bellySlingModel.TotalLoopLengthForAttachmentZ(bottomNearAttach, nearCircle.Center, nearCircle.Radius),
                    InputLengthMm = input.SlingLengthToCargoMm
                },
                new SlingLengthDetail
                {
                    Role = SlingRole.BellyFar,
                    LengthMm = _bellySlingModel.TotalLoopLengthForAttachmentZ(bottomFarAttach, farCircle.Center, farCircle.Radius),
                    InputLengthMm = input.SlingLengthToCargoMm
                }
            };

            sling.AddRange(hookResolver.BuildTopSlingLengths(hookResolveContext, hooks));
            // Tolerance is enforced only when slings correction is disabled. With correction
            // enabled, lengths that differ from the input are returned without an exception.
            if (!input.EnableSlingsCorrection)
            {
                SlingLengthToleranceValidator.ThrowIfExceeded(sling, input.SlingLengthToleranceMm);
            }

            // SpreaderPoints are ordered top near, top far, bottom near, bottom far. Each bottom
            // shackle is given the second and the second-to-last vertices of its loop path as its
            // sling points.
            return new RiggingGeometryResult
            {
                HookReference = hooks[0].Reference,
                HookPoints = hooks[0].Points,
                Hooks = hooks,
                SpreaderCenter = spreaderPlacement.Center,
                SpreaderPoints = new[] { topNearAttach, topFarAttach, bottomNearAttach, bottomFarAttach },
                SpreaderYawDeg = spreaderPlacement.RotationZDeg,
                SpreaderPlacements = new[] { spreaderPlacement },
                SpreaderShacklePlacements = new[]
                {
                    SpreaderShacklePlacementBuilder.Create(
                        spreaderPlacement,
                        SpreaderAttachmentLevel.Top,
                        topNearAttach,
                        new[] { slings[0].To }),
                    SpreaderShacklePlacementBuilder.Create(
                        spreaderPlacement,
                        SpreaderAttachmentLevel.Top,
                        topFarAttach,
                        new[] { slings[1].To }),
                    SpreaderShacklePlacementBuilder.Create(
                        spreaderPlacement,
                        SpreaderAttachmentLevel.Bottom,
                        bottomNearAttach,
                        new[] { bellyPathNear[1], bellyPathNear[bellyPathNear.Count - 2] }),
                    SpreaderShacklePlacementBuilder.Create(
                        spreaderPlacement,
                        SpreaderAttachmentLevel.Bottom,
                        bottomFarAttach,
                        new[] { bellyPathFar[1], bellyPathFar[bellyPathFar.Count - 2] })
                },
                LiftingPoints = liftingPoints,
                SlingLines = slings,
                SlingPolylinePaths = new[] { bellyPathNear, bellyPathFar },
                SlingLengths = sling
            };
        }

        /// <summary>
        /// Finds the belly circle centre for a plan station, then the section radius at that
        /// centre.
        /// </summary>
        private BellyCircle ResolveBellyCircle(Point3d stationPoint, BoundingBox cargoBox)
        {
            Point3d center = _bellySlingModel.GetCircleCenter(stationPoint, cargoBox);
            double radius = _bellySlingModel.GetRadiusAtPoint(center, cargoBox);
            return new BellyCircle(center, radius);
        }

        /// <summary>
        /// Holds a centre and radius so each station's circle is resolved once and reused for the
        /// height, the path and the length.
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
