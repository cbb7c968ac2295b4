using System;
using System.Collections.Generic;
using NorvoDex.Core.Config;
using Rhino.Geometry;
using NorvoDex.Core.Dto.CraneDto;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator
{
    /// <summary>
    /// Single hook resolver: returns one <see cref="HookPlacement"/> placed over the cargo COG in plan.
    /// <para>
    /// The hook points are laid out around the COG with the spreader yaw; their shared Z is solved so that
    /// every upper sling reaches its hook point with the spreader-to-hook sling length, and the
    /// <see cref="HookPlacement.Reference"/> lies <see cref="CraneHookConfig.HookPointOffsetZMm"/> below that Z.
    /// </para>
    /// </summary>
    internal sealed class SingleHookOverCogResolver : IHookResolver
    {
        /// <summary>
        /// Expects UpperAttachPoints as [near, far], with both at the same Z; only the near Z is
        /// read.
        /// </summary>
        public IReadOnlyList<HookPlacement> Resolve(HookResolveContext context)
        {
            Point3d topNear = context.UpperAttachPoints[0];
            Point3d topFar = context.UpperAttachPoints[1];

            double attachmentZ = topNear.Z;
            Point3d cargoCog = context.Input.CargoCog;

            CraneHookConfig hookConfig = CraneHookConfigProvider.Get();

            // First lays out the hook points at Z 0 purely to get their plan positions around the
            // COG.
            IReadOnlyList<Point3d> attachmentPoints = HookPointCalculator.Calculate(
                new Point3d(cargoCog.X, cargoCog.Y, 0.0),
                context.Yaw);

            // Every upper sling starts at the attachment Z, so the shared solve gives the highest
            // hook point Z that any sling needs. Slings with a longer plan span come out above the
            // input length, which the tolerance check bounds when slings correction is off.
            double sharedHookPointsZ = SlingMath.SolveSharedAttachZ(
                new[]
                {
                    (SlingMath.PlanDistance(topNear, attachmentPoints[0]), attachmentZ),
                    (SlingMath.PlanDistance(topNear, attachmentPoints[1]), attachmentZ),
                    (SlingMath.PlanDistance(topFar, attachmentPoints[2]), attachmentZ),
                    (SlingMath.PlanDistance(topFar, attachmentPoints[3]), attachmentZ),
                },
                context.Input.SlingLengthSpreaderToHookMm,
                "sling spreader-to-hook");

            Point3d hookReference = new Point3d(
                cargoCog.X,
                cargoCog.Y,
                sharedHookPointsZ - hookConfig.HookPointOffsetZMm);

            // Points are rebuilt from the final reference, which assumes HookPointCalculator puts
            // them HookPointOffsetZMm above it.
            IReadOnlyList<Point3d> hookPoints = HookPointCalculator.Calculate(hookReference, context.Yaw);

            return new[]
            {
                new HookPlacement
                {
                    Reference = hookReference,
                    Points = hookPoints,
                    YawDeg = context.Yaw * 180.0 / Math.PI,
                },
            };
        }

        /// <summary>
        /// Hook points 0 and 1 pair with the near attachment, and 2 and 3 with the far one.
        /// </summary>
        public IReadOnlyList<Line> BuildTopSlings(HookResolveContext context, IReadOnlyList<HookPlacement> hooks)
        {
            Point3d topNear = context.UpperAttachPoints[0];
            Point3d topFar = context.UpperAttachPoints[1];
            IReadOnlyList<Point3d> hookPoints = hooks[0].Points;
            return new[]
            {
                new Line(topNear, hookPoints[0]),
                new Line(topNear, hookPoints[1]),
                new Line(topFar, hookPoints[2]),
                new Line(topFar, hookPoints[3]),
            };
        }

        public IReadOnlyList<SlingLengthDetail> BuildTopSlingLengths(HookResolveContext context, IReadOnlyList<HookPlacement> hooks)
        {
            Point3d topNear = context.UpperAttachPoints[0];
            Point3d topFar = context.UpperAttachPoints[1];
            // One length per attachment is reported, from hook points 0 and 2, which assumes the
            // pairs are symmetric.
            IReadOnlyList<Point3d> hookPoints = hooks[0].Points;
            double slingLengthSpreaderToHookMm = context.Input.SlingLengthSpreaderToHookMm;
            return new[]
            {
                new SlingLengthDetail { Role = SlingRole.TopNear, LengthMm = topNear.DistanceTo(hookPoints[0]), InputLengthMm = slingLengthSpreaderToHookMm },
                new SlingLengthDetail { Role = SlingRole.TopFar, LengthMm = topFar.DistanceTo(hookPoints[2]), InputLengthMm = slingLengthSpreaderToHookMm },
            };
        }
    }
}
