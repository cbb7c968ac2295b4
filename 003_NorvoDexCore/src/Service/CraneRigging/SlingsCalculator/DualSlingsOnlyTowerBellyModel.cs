/*
 * Computes belly slings for two cranes without a spreader on a tower section, looping one sling
 * around the section at each of two stations along X. The constructor builds a cross-section model
 * from the tower dimensions. For each station, the code resolves a circle, solves the attachment
 * height for the input sling length, builds the loop path and takes the hook ends from the path's
 * ends. Every model call also receives the hook's X offset, and each pair keeps its own attachment
 * height.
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
    internal sealed class DualSlingsOnlyTowerBellyModel
    {
        /// <summary>
        /// Segment count passed to BuildLoopPath for both loops.
        /// </summary>
        private const int BellyArcSegments = 48;
        /// <summary>
        /// Both hooks are given this fixed yaw.
        /// </summary>
        private const double HookYawDeg = 90;

        private readonly TowerSectionBellySlingLengthModel _towerSectionModel;

        public DualSlingsOnlyTowerBellyModel(TowerRiggingData towerData)
        {
            // Rejects null before any dimension is read.
            if (towerData == null) throw new ArgumentNullException(nameof(towerData));
            _towerSectionModel = new TowerSectionBellySlingLengthModel(
                towerData.OdSmallMm,
                towerData.OdLargeMm,
                towerData.FrameHeightMm,
                towerData.FrameWidthMm,
                towerData.AddToLengthEachSideMm);
        }

        public RiggingGeometryResult Calculate(RiggingGeometryInput input, IReadOnlyList<Point3d> liftingPoints)
        {
            BoundingBox cargoBox = input.CargoBBox;
            if (!cargoBox.IsValid)
            {
                throw new InvalidOperationException("Cargo bounding box is required for belly slings.");
            }

            // Only the X of lifting points 0 and 2 is used. Y comes from the cargo box centre and
            // Z from the solved height, and the given points are passed through to the result.
            PairResult near = CalculatePair(input, liftingPoints[0].X, SlingRole.BellyNear);
            PairResult far = CalculatePair(input, liftingPoints[2].X, SlingRole.BellyFar);

            var lengths = new[] { near.SlingLength, far.SlingLength };
            // Tolerance is enforced only when slings correction is disabled.
            if (!input.EnableSlingsCorrection)
            {
                SlingLengthToleranceValidator.ThrowIfExceeded(lengths, input.SlingLengthToleranceMm);
            }

            return new RiggingGeometryResult
            {
                HookReference = near.Hook.Reference,
                HookPoints = near.Hook.Points,
                Hooks = new[] { near.Hook, far.Hook },
                LiftingPoints = liftingPoints,
                SlingPolylinePaths = new[] { near.Path, far.Path },
                SlingLengths = lengths
            };
        }

        private PairResult CalculatePair(RiggingGeometryInput input, double stationX, SlingRole role)
        {
            BoundingBox cargoBox = input.CargoBBox;

            // The circle is looked up from a plan station at the cargo box centre Y and Z 0.
            Point3d bellyCenter = _towerSectionModel.GetCircleCenter(new Point3d(stationX, cargoBox.Center.Y, 0), cargoBox);
            double radius = _towerSectionModel.GetRadiusAtPoint(bellyCenter, cargoBox);
            CraneHookConfig hookConfig = CraneHookConfigProvider.Get();
            double hookOffsetX = hookConfig.HookPointOffsetXMm;
            // The hook X offset is passed to the height, path and length calls alike, so all three
            // use the same value.
            double attachmentZ = _towerSectionModel.SolveAttachmentZ(bellyCenter, radius, input.SlingLengthToCargoMm, hookOffsetX);

            var attachmentPoint = new Point3d(stationX, bellyCenter.Y, attachmentZ);
            IReadOnlyList<Point3d> path = _towerSectionModel.BuildLoopPath(attachmentPoint, bellyCenter, radius, BellyArcSegments, hookOffsetX);
            // The hook points are the first and last path vertices, so they depend on the path's
            // order.
            Point3d hookEndA = path[0];
            Point3d hookEndB = path[path.Count - 1];

            var hook = new HookPlacement
            {
                Reference = new Point3d(stationX, bellyCenter.Y, attachmentZ - hookConfig.HookPointOffsetZMm),
                Points = new[] { hookEndA, hookEndB },
                YawDeg = HookYawDeg
            };

            return new PairResult
            {
                Hook = hook,
                Path = path,
                SlingLength = new SlingLengthDetail
                {
                    Role = role,
                    LengthMm = _towerSectionModel.TotalLoopLengthForAttachmentZ(attachmentPoint, bellyCenter, radius, hookOffsetX),
                    InputLengthMm = input.SlingLengthToCargoMm
                }
            };
        }

        /// <summary>
        /// Per-pair output combined by Calculate into the hooks, paths and lengths of the result.
        /// </summary>
        private sealed class PairResult
        {
            public HookPlacement Hook { get; set; }
            public IReadOnlyList<Point3d> Path { get; set; } = Array.Empty<Point3d>();
            public SlingLengthDetail SlingLength { get; set; }
        }
    }
}
