/*
 * Carries hook point offsets in X, Y and Z and turns X and Y into a hook end position beside a
 * centre of gravity.
 */
using NorvoDex.Core.Config;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

public readonly struct HookOffsets
{
    public HookOffsets(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static HookOffsets FromConfig()
    {
        // Reads the config provider on each call, so the values follow its current settings.
        var cfg = CraneHookConfigProvider.Get();
        return new HookOffsets(cfg.HookPointOffsetXMm, cfg.HookPointOffsetYMm, cfg.HookPointOffsetZMm);
    }

    // Offsets the end point from the cog by X/Y toward the side of the anchor.
    public (double endX, double endY) EndXy(Point3d anchor, Point3d cog)
    {
        // Ties go to the positive side; for example, cog.X 100, anchor.X 50 and X 20 give endX 80.
        double endX = cog.X + (anchor.X >= cog.X ? X : -X);
        double endY = cog.Y + (anchor.Y >= cog.Y ? Y : -Y);
        return (endX, endY);
    }
}
