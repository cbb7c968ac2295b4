/*
 * Builds single-crane rigging geometry for three spreaders. It takes the cargo-to-top-spreader
 * result from ThreeSpreaderCargoToTopModel and adds the hook above it, plus the four slings from
 * the two top-spreader attachments to the hook. The hook height comes from a right triangle: the
 * sling length is the hypotenuse and the horizontal offset from the attachment to its hook point
 * is one leg. The returned slings and shackles are the model's own plus the new hook-side ones.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.CraneRigging.SlingsCalculator;
using NorvoDex.Core.Config;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging
{
    public sealed class SingleCraneThreeSpreaderRiggingGeometryCalculator : IRiggingGeometryCalculator
    {
        public RiggingGeometryResult Calculate(RiggingGeometryInput input)
        {
            if (input == null)
                throw new ArgumentNullException(nameof(input));

            SlingsCalculator.ThreeSpreaderCargoToTopResult model = new ThreeSpreaderCargoToTopModel().Calculate(input);
            var topOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(
                input.TopSpreaderData.TopPointOffsetsMm,
                nameof(SpreaderRiggingData.TopPointOffsetsMm));
            CraneHookConfig hookConfig = CraneHookConfigProvider.Get();
            double hookOffsetX = hookConfig.HookPointOffsetXMm;
            double hookOffsetY = hookConfig.HookPointOffsetYMm;
            double hookOffsetZ = hookConfig.HookPointOffsetZMm;

            // Horizontal run from a top attachment to its hook point. The X leg is the configured
            // hook X offset minus the top half-span, and the Y leg is the hook Y offset. Example:
            // offset X 500, HalfSpan 2000, offset Y 300 gives dy = -1500, a² = 2,340,000 and a ≈
            // 1529.7 mm.
            double dy = hookOffsetX - topOffsets.HalfSpan;
            double horizontalDistanceSquared = dy * dy + hookOffsetY * hookOffsetY;
            double offsetToHookmagnitude = Math.Sqrt(horizontalDistanceSquared);

            // The sling must be longer than its horizontal run by more than 1e-6. Otherwise the
            // square root below would get a zero or negative argument.
            if (MathUtils.LessThanOrEqual(input.SlingLengthSpreaderToHookMm, offsetToHookmagnitude, 1e-06))
            {
                throw new InvalidOperationException(
                    $"Sling length spreader-to-hook must be greater than horizontal distance to hook points (a = {offsetToHookmagnitude:F1} mm).");
            }

            // Vertical rise from the top attachment to the hook point, sqrt(L² − a²). Example: L =
            // 3000 with a² = 2,340,000 gives sqrt(6,660,000) ≈ 2580.7 mm.
            double hooktoSpreaderAttachment = Math.Sqrt(input.SlingLengthSpreaderToHookMm * input.SlingLengthSpreaderToHookMm - horizontalDistanceSquared);
            // The configured hook-point Z offset is subtracted so that the reference, not the hook
            // points, gets this Z.
            double hookZ = model.TopAttachZ + hooktoSpreaderAttachment - hookOffsetZ;

            // The reference sits over the model centre, shifted in X by the midpoint of the top
            // offsets.
            Point3d hookReference = new Point3d(
                model.Center.X + topOffsets.Midpoint,
                model.Center.Y,
                hookZ);
            // Zero yaw; hook points 0 and 1 are paired with the near top attachment, and 2 and 3
            // with the far one.
            IReadOnlyList<Point3d> hookPoints = HookPointCalculator.Calculate(hookReference, 0.0);

            // Room for the model's slings plus the four hook slings added here.
            var slingLines = new List<Line>(12);
            slingLines.AddRange(model.SlingLines);
            slingLines.Add(new Line(model.TopAttachNear, hookPoints[0]));
            slingLines.Add(new Line(model.TopAttachNear, hookPoints[1]));
            slingLines.Add(new Line(model.TopAttachFar, hookPoints[2]));
            slingLines.Add(new Line(model.TopAttachFar, hookPoints[3]));

            // The first model placement gets the two new top-level shackles and also supplies
            // SpreaderCenter and SpreaderYawDeg in the result.
            SpreaderPlacement spreaderPlacement = model.SpreaderPlacements[0];
            var shacklePlacements = new List<SpreaderShacklePlacement>
                {
                    SpreaderShacklePlacementBuilder.Create(
                        spreaderPlacement,
                        SpreaderAttachmentLevel.Top,
                        model.TopAttachNear,
                        hookPoints[0],
                        hookPoints[1]),
                    SpreaderShacklePlacementBuilder.Create(
                        spreaderPlacement,
                        SpreaderAttachmentLevel.Top,
                        model.TopAttachFar,
                        hookPoints[2],
                        hookPoints[3])
                };
            // The hook-side shackles come first, followed by the model's own.
            shacklePlacements.AddRange(model.SpreaderShacklePlacements);

            return new RiggingGeometryResult
            {
                HookReference = hookReference,
                HookPoints = hookPoints,
                SpreaderCenter = spreaderPlacement.Center,
                SpreaderPoints = new[]
                {
                    model.TopAttachNear,
                    model.TopAttachFar,
                    model.TopAttachBottomNear,
                    model.TopAttachBottomFar
                },
                LiftingPoints = model.LiftingPoints,
                SlingLines = slingLines,
                SpreaderPlacements = model.SpreaderPlacements,
                SpreaderShacklePlacements = shacklePlacements,
                SpreaderYawDeg = spreaderPlacement.RotationZDeg,
                Hooks = new[] { new HookPlacement { Reference = hookReference, Points = hookPoints } }
            };
        }
    }
}
