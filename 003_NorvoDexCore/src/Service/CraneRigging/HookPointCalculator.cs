using System;
using System.Collections.Generic;
using NorvoDex.Core.Config;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging;

/// <summary>
/// Computes the four sling-contact points relative to the hook reference.
/// </summary>
public static class HookPointCalculator
{
    /// <summary>
    /// Returns P1…P4 in this order:
    ///   P1 = (-X, -Y, Z), P2 = (-X, +Y, Z), P3 = (+X, -Y, Z), P4 = (+X, +Y, Z).
    /// <paramref name="yawRad"/> rotates the local X/Y axes about the hook Z (world-up).
    /// </summary>
    public static IReadOnlyList<Point3d> Calculate(Point3d hookReference, double yawRad = 0.0)
    {
        // The offsets come from configuration on every call, so a configuration change affects
        // later results without any restart.
        var cfg = CraneHookConfigProvider.Get();
        double x = cfg.HookPointOffsetXMm;
        double y = cfg.HookPointOffsetYMm;
        double z = hookReference.Z + cfg.HookPointOffsetZMm;

        double cy = Math.Cos(yawRad), sy = Math.Sin(yawRad);
        var xAxis = new Vector3d(cy, sy, 0);     // (+X after yaw)
        var yAxis = new Vector3d(-sy, cy, 0);    // (+Y after yaw)

        // Example: with yaw 0, x 100 and y 50, At(-x, y) gives the hook reference shifted by
        // (-100, +50).
        Point3d At(double along, double across) => new Point3d(
            hookReference.X + along * xAxis.X + across * yAxis.X,
            hookReference.Y + along * xAxis.Y + across * yAxis.Y,
            z);

        return new[]
        {
            At(-x, -y),
            At(-x,  y),
            At( x, -y),
            At( x,  y)
        };
    }
}
