/*
 * Places one hook vertically above each upper spreader attach point, raised by the
 * spreader-to-hook sling length, so every top sling is vertical and exactly its input length.
 * Resolve builds the hooks, while BuildTopSlings and BuildTopSlingLengths derive the same vertical
 * lines and lengths from the context alone, without reading the hooks passed in.
 */
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.CraneDto;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator;

internal sealed class DualVerticalHookResolver : IHookResolver
{
    public IReadOnlyList<HookPlacement> Resolve(HookResolveContext context)
    {
        var config = CraneHookConfigProvider.Get();
        var list = new List<HookPlacement>(context.UpperAttachPoints.Count);

        foreach (var attachment in context.UpperAttachPoints)
        {
            // Example: an attachment at Z 5450 with a 2000 mm sling puts the hook attach at 7450,
            // and the reference sits HookPointOffsetZMm below that.
            var hookAttachZ = attachment.Z + context.Input.SlingLengthSpreaderToHookMm;
            var hookReference = new Point3d(attachment.X, attachment.Y, hookAttachZ - config.HookPointOffsetZMm);
            list.Add(new HookPlacement
            {
                Reference = hookReference,
                Points = HookPointCalculator.Calculate(hookReference, context.Yaw),
                YawDeg = context.Yaw * 180.0 / Math.PI
            });
        }

        return list;
    }

    public IReadOnlyList<Line> BuildTopSlings(HookResolveContext context, IReadOnlyList<HookPlacement> hooks)
    {
        var lines = new List<Line>(context.UpperAttachPoints.Count);
        // Each line repeats the vertical span used in Resolve, from the attachment straight up by
        // the sling length.
        foreach (var attachment in context.UpperAttachPoints)
            lines.Add(new Line(attachment, new Point3d(attachment.X, attachment.Y, attachment.Z + context.Input.SlingLengthSpreaderToHookMm)));
        return lines;
    }

    public IReadOnlyList<SlingLengthDetail> BuildTopSlingLengths(HookResolveContext context, IReadOnlyList<HookPlacement> hooks)
    {
        var length = context.Input.SlingLengthSpreaderToHookMm;
        var list = new List<SlingLengthDetail>(context.UpperAttachPoints.Count);
        // Index 0 is TopNear and every later attachment is TopFar; the measured length equals the
        // input because the sling is vertical.
        for (var i = 0; i < context.UpperAttachPoints.Count; i++)
            list.Add(new SlingLengthDetail { Role = i == 0 ? SlingRole.TopNear : SlingRole.TopFar, LengthMm = length, InputLengthMm = length });
        return list;
    }
}
