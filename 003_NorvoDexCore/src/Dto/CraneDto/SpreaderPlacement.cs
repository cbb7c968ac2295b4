using System;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto;

public sealed class SpreaderPlacement
{
    public Point3d Center { get; set; }
    public double RotationZDeg { get; set; }
    public double RotationYDeg { get; set; }
    public SpreaderRole Role { get; set; }

    /// <summary>
    /// Builds an orthonormal frame from a yaw about Z followed by a tilt about the world Y axis.
    /// Invalid geometry throws instead of giving NaN axes.
    /// </summary>
    public SpreaderPlacementFrame ResolveFrame()
    {
        if (!Center.IsValid
            || !MathUtils.IsFinite(RotationZDeg)
            || !MathUtils.IsFinite(RotationYDeg))
            throw new InvalidOperationException("Spreader placement contains invalid geometry.");

        double zRadians = MathUtils.AngleToRadians(RotationZDeg);
        double yRadians = MathUtils.AngleToRadians(RotationYDeg);

        double sz = Math.Sin(zRadians);
        double cz = Math.Cos(zRadians);
        double sy = Math.Sin(yRadians);
        double cy = Math.Cos(yRadians);

        // The columns of Ry·Rz. With both angles 0 the result is the world X, Y and Z axes.
        Vector3d xAxis = new(cz * cy, sz, -cz * sy);
        Vector3d yAxis = new(-sz * cy, cz, sz * sy);
        // This axis depends only on the Y tilt, because yaw about Z leaves Z unchanged.
        Vector3d zAxis = new(sy, 0.0, cy);

        return new SpreaderPlacementFrame(Center, xAxis, yAxis, zAxis);
    }
}

public sealed class SpreaderPlacementFrame
{
    internal SpreaderPlacementFrame(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
    {
        Origin = origin;
        XAxis = xAxis;
        YAxis = yAxis;
        ZAxis = zAxis;
    }

    public Point3d Origin { get; }
    public Vector3d XAxis { get; }
    public Vector3d YAxis { get; }
    public Vector3d ZAxis { get; }
}
