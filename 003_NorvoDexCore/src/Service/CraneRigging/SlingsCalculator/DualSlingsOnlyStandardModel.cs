/*
 * Places one hook over each of two pairs of lifting points for two cranes, using straight slings
 * only. The plan direction from the first pair's midpoint to the second pair's midpoint defines a
 * position axis, which is laid through the COG. Each hook is centred where that axis crosses its
 * pair's segment and is turned along the segment. Both of its slings are solved to a common
 * attachment height from the input sling length. Each pair is validated and returned separately as
 * a hook, two sling lines and two lengths.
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
    internal sealed class DualSlingsOnlyStandardModel
    {
        /// <summary>
        /// Expects at least four lifting points, read as pairs 0-1 and 2-3. The first pair is
        /// labelled TopNear and the second TopFar.
        /// </summary>
        public (PairResult First, PairResult Second) Calculate(RiggingGeometryInput input, IReadOnlyList<Point3d> liftingPoints)
        {
            Point3d pair1A = liftingPoints[0];
            Point3d pair1B = liftingPoints[1];
            Point3d pair2A = liftingPoints[2];
            Point3d pair2B = liftingPoints[3];

            Point3d mid1 = new Point3d((pair1A.X + pair1B.X) / 2, (pair1A.Y + pair1B.Y) / 2, (pair1A.Z + pair1B.Z) / 2);
            Point3d mid2 = new Point3d((pair2A.X + pair2B.X) / 2, (pair2A.Y + pair2B.Y) / 2, (pair2A.Z + pair2B.Z) / 2);
            // Only the plan offset is tested. Midpoints that differ only in Z give no axis
            // direction and throw.
            if (MathUtils.IsZero(mid2.X - mid1.X) && MathUtils.IsZero(mid2.Y - mid1.Y))
            {
                throw new ArgumentException("Lifting point pair midpoints are too close to define a position axis.", nameof(input));
            }

            // Unit plan vector from the first midpoint toward the second.
            double alongYawRad = Math.Atan2(mid2.Y - mid1.Y, mid2.X - mid1.X);
            var along = new Vector3d(Math.Cos(alongYawRad), Math.Sin(alongYawRad), 0);
            Point3d cog = input.CargoCog;

            // Each pair is validated inside CalculatePair, so a failing first pair throws before
            // the second is computed.
            PairResult first = CalculatePair(input, pair1A, pair1B, along, cog, SlingRole.TopNear);
            PairResult second = CalculatePair(input, pair2A, pair2B, along, cog, SlingRole.TopFar);

            return (first, second);
        }

        private static PairResult CalculatePair(
            RiggingGeometryInput input,
            Point3d a,
            Point3d b,
            Vector3d along,
            Point3d cog,
            SlingRole role)
        {
            // Runs from a to b. Only its plan components matter, so a vertical pair throws.
            var direction = (b - a);
            if (MathUtils.IsZero(direction.X) && MathUtils.IsZero(direction.Y))
            {
                throw new ArgumentException("Lifting point pair is too close to define a hook direction.", nameof(input));
            }

            // The hook axis follows the segment in plan. Atan2 gives a yaw between -π and π, which
            // is stored on the hook in degrees.
            double yawRad = Math.Atan2(direction.Y, direction.X);
            var hookAxis = new Vector3d(Math.Cos(yawRad), Math.Sin(yawRad), 0);

            // Determinant of the plan system a + t·direction = cog + s·along. Zero means the
            // segment is parallel to the axis and there is no single crossing.
            double denominator = along.X * -direction.Y - -direction.X * along.Y;
            if (MathUtils.IsZero(denominator))
            {
                throw new InvalidOperationException(
                    "This pair's line is parallel to the position axis; cannot place the hook.");
            }

            double deltaX = a.X - cog.X;
            double deltaY = a.Y - cog.Y;
            // Cramer's rule for t, the fraction from a to b where the axis through the COG
            // crosses. Example: a (0,-1000), b (0,1000), COG (500,200) and along (1,0) give a
            // denominator of -2000 and t = -1200 / -2000 = 0.6, so the crossing is (0,200).
            double t = (along.X * deltaY - along.Y * deltaX) / denominator;
            // A t outside 0..1 means the crossing lies beyond a or b.
            if (MathUtils.LessThan(t, 0) || MathUtils.GreaterThan(t, 1))
            {
                throw new InvalidOperationException(
                    "The COG-aligned position axis does not cross this pair's segment; cannot keep both slings in tension without tilting the cargo.");
            }

            double crossX = a.X + t * direction.X;
            double crossY = a.Y + t * direction.Y;

            CraneHookConfig hookConfig = CraneHookConfigProvider.Get();
            double hookOffsetX = hookConfig.HookPointOffsetXMm;
            // The hook ends are plan points at Z 0, placed HookPointOffsetXMm either side of the
            // crossing along the hook axis. Their height is replaced by the shared attachment Z
            // below.
            var hookEndA = new Point3d(
                crossX - hookOffsetX * hookAxis.X,
                crossY - hookOffsetX * hookAxis.Y,
                0);
            var hookEndB = new Point3d(
                crossX + hookOffsetX * hookAxis.X,
                crossY + hookOffsetX * hookAxis.Y,
                0);

            // Each sling is described by its plan distance from hook end to lifting point and by
            // the lifting point's Z, and SlingMath solves one height for both attachments from the
            // input length.
            double sharedAttachZ = SlingMath.SolveSharedAttachZ(
                new[]
                {
                    (SlingMath.PlanDistance(hookEndA, a), a.Z),
                    (SlingMath.PlanDistance(hookEndB, b), b.Z)
                },
                input.SlingLengthToCargoMm,
                "sling to cargo");

            // The reference sits over the crossing, HookPointOffsetZMm below the attachments.
            Point3d reference = new Point3d(crossX, crossY, sharedAttachZ - hookConfig.HookPointOffsetZMm);
            var attachA = new Point3d(hookEndA.X, hookEndA.Y, sharedAttachZ);
            var attachB = new Point3d(hookEndB.X, hookEndB.Y, sharedAttachZ);

            var hook = new HookPlacement
            {
                Reference = reference,
                Points = new[] { attachA, attachB },
                YawDeg = yawRad * 180 / Math.PI
            };

            // Lengths are true 3D distances from each attachment to its lifting point. Both slings
            // carry the pair's role.
            var sling1 = new SlingLengthDetail
            {
                Role = role,
                LengthMm = attachA.DistanceTo(a),
                InputLengthMm = input.SlingLengthToCargoMm
            };
            var sling2 = new SlingLengthDetail
            {
                Role = role,
                LengthMm = attachB.DistanceTo(b),
                InputLengthMm = input.SlingLengthToCargoMm
            };

            // Tolerance is enforced only when slings correction is disabled.
            if (!input.EnableSlingsCorrection)
            {
                SlingLengthToleranceValidator.ThrowIfExceeded(new[] { sling1, sling2 }, input.SlingLengthToleranceMm);
            }

            // Each line runs from a lifting point up to its hook attachment.
            return new PairResult
            {
                Hook = hook,
                LineToA = new Line(a, attachA),
                LineToB = new Line(b, attachB),
                SlingToA = sling1,
                SlingToB = sling2
            };
        }

        public sealed class PairResult
        {
            public HookPlacement Hook { get; set; }
            public Line LineToA { get; set; }
            public Line LineToB { get; set; }
            public SlingLengthDetail SlingToA { get; set; }
            public SlingLengthDetail SlingToB { get; set; }
        }
    }
}
