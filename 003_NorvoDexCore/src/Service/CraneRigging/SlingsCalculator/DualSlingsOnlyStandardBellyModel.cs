/*
 * Computes belly slings for two cranes without a spreader, on cargo described only by its bounding
 * box. Each station taken from lifting points 0 and 2 becomes two anchors on the opposite Y faces
 * of the box. A sling-only belly model then solves the hook ends, loop path and length for each
 * anchor pair. The near and far pairs are solved independently, their lengths are checked
 * together, and the four anchors replace the given lifting points in the result.
 */
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using NorvoDex.Core.Validators;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator
{
    internal sealed class DualSlingsOnlyStandardBellyModel
    {
        /// <summary>
        /// Both hooks are given this fixed yaw.
        /// </summary>
        private const double HookYawDeg = 90;

        public RiggingGeometryResult Calculate(RiggingGeometryInput input, IReadOnlyList<Point3d> liftingPoints)
        {
            BoundingBox cargoBox = input.CargoBBox;
            if (!cargoBox.IsValid)
            {
                throw new InvalidOperationException("Cargo bounding box is required for belly slings.");
            }

            // Only lifting points 0 and 2 are read; points 1 and 3 do not affect the geometry.
            IReadOnlyList<Point3d> anchorsNear = CreateAnchors(liftingPoints[0], cargoBox);
            IReadOnlyList<Point3d> anchorsFar = CreateAnchors(liftingPoints[2], cargoBox);
            PairResult near = CalculatePair(input, anchorsNear, SlingRole.BellyNear);
            PairResult far = CalculatePair(input, anchorsFar, SlingRole.BellyFar);

            var lengths = new[] { near.SlingLength, far.SlingLength };
            // Tolerance is enforced only when slings correction is disabled.
            if (!input.EnableSlingsCorrection)
            {
                SlingLengthToleranceValidator.ThrowIfExceeded(lengths, input.SlingLengthToleranceMm);
            }

            // The result has hooks and belly paths but no spreader or straight sling lines.
            // LiftingPoints holds the anchors in the order near min Y, near max Y, far min Y, far
            // max Y.
            var result = new RiggingGeometryResult
            {
                HookReference = near.Hook.Reference,
                HookPoints = near.Hook.Points,
                Hooks = new[] { near.Hook, far.Hook },
                LiftingPoints = new List<Point3d>(anchorsNear).Concat(anchorsFar).ToArray(),
                SlingPolylinePaths = new[] { near.Path, far.Path },
                SlingLengths = lengths
            };
            return result;
        }

        private static PairResult CalculatePair(RiggingGeometryInput input, IReadOnlyList<Point3d> anchors, SlingRole role)
        {
            CraneHookConfig hookConfig = CraneHookConfigProvider.Get();
            double cogY = input.CargoCog.Y;
            // The hook ends start as plan points at Z 0 on the first anchor's X, offset along
            // world Y either side of the COG. For example, a cogY of 0 with an offset of 150 gives
            // Y -150 and 150. The solved pair supplies the final points.
            Point3d hookEndA = new Point3d(anchors[0].X, cogY - hookConfig.HookPointOffsetXMm, 0);
            Point3d hookEndB = new Point3d(anchors[0].X, cogY + hookConfig.HookPointOffsetXMm, 0);
            // The model receives both anchors and the cargo top Z.
            var model = new SlingOnlyBellySlingLengthModel(anchors, input.CargoBBox.Max.Z);
            SlingOnlyBellySlingLengthModel.SolvedPair solved = model.SolvePairFromHookEndPlans(hookEndA, hookEndB, input.SlingLengthToCargoMm);
            var hook = new HookPlacement
            {
                Reference = new Point3d(anchors[0].X, cogY, solved.HookEndA.Z - hookConfig.HookPointOffsetZMm),
                Points = new[] { solved.HookEndA, solved.HookEndB },
                YawDeg = HookYawDeg
            };

            return new PairResult
            {
                Hook = hook,
                Path = solved.Path,
                SlingLength = new SlingLengthDetail
                {
                    Role = role,
                    LengthMm = solved.LengthMm,
                    InputLengthMm = input.SlingLengthToCargoMm
                }
            };
        }

        private static IReadOnlyList<Point3d> CreateAnchors(Point3d station, BoundingBox cargoBox)
        {
            // A station must be below the cargo top by more than the 1E-06 tolerance; a station at
            // or above the top throws.
            if (MathUtils.GreaterThanOrEqual(station.Z, cargoBox.Max.Z, 1E-06))
            {
                throw new InvalidOperationException("Lifting points 1,3 must be below the cargo top.");
            }

            // Both anchors keep the station's X and Z and take the box's minimum and maximum Y.
            return new[]
            {
                new Point3d(station.X, cargoBox.Min.Y, station.Z),
                new Point3d(station.X, cargoBox.Max.Y, station.Z)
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
