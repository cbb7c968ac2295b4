using NorvoDex.Core.Dto.VisibilityLine;
using NorvoDex.Core.Service.VisibilityLine;
using Rhino.Geometry;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// Bridge visibility line on a 100 m ship trimmed by the head (AP draft 5.5 m, FP draft 4.5 m), so
/// the waterline is z = 5500 - 0.01x (mm). The eye at x 20 m, z 24.3 m looks over a 10 m wide
/// obstruction edge at x 40 m, z 20.3 m: each sight line drops 0.2 per unit forward and moves 0.25
/// across.
/// </summary>
public class VisibilityLineCalculatorTests
{
    private static VisibilityLineCalculationInput Input(double eyeZ = 24300, double obstructionZ = 20300) => new()
    {
        EyePoint = new Point3d(20000, 0, eyeZ),
        ObstructionPointMaxY = new Point3d(40000, 5000, obstructionZ),
        ObstructionPointMinY = new Point3d(40000, -5000, obstructionZ),
        AftDraftPoint = new Point3d(0, 0, 5500),
        ForwardDraftPoint = new Point3d(100000, 0, 4500),
        ShipLppMetres = 100,
    };

    [Fact]
    public void Calculate_TrimmedShip_HidesTwentyMetresForwardOfTheBow()
    {
        var result = new VisibilityLineCalculator().Calculate(Input());

        Assert.True(result.IsSuccess, result.Message);
        // Sight line 24300 - 0.2(x - 20000) meets the waterline 5500 - 0.01x at x = 120000 (z 4300),
        // 100 m ahead of the eye, so 25 m across; it crosses x = 100000 at z 8300, 20 m across.
        AssertPoint(new Point3d(120000, 25000, 4300), result.WaterlineIntersectionMaxY);
        AssertPoint(new Point3d(120000, -25000, 4300), result.WaterlineIntersectionMinY);
        AssertPoint(new Point3d(100000, 20000, 8300), result.ForwardPlaneIntersectionMaxY);
        AssertPoint(new Point3d(100000, -20000, 8300), result.ForwardPlaneIntersectionMinY);
        Assert.True(result.LongitudinalEyeWaterlineIntersection.HasValue);
        AssertPoint(new Point3d(120000, 0, 4300), result.LongitudinalEyeWaterlineIntersection!.Value);
        // Hidden from the bow (x 100 m) to x 120 m; required min(2 x 100 m, 500 m).
        Assert.Equal(20.0, result.ActualMetres, 6);
        Assert.Equal(200.0, result.RequiredMetres, 6);
        // In plan the rays open 2 x atan(5000 / 20000) = 28.0725 degrees.
        Assert.Equal(28.0725, result.BlindZoneAngleDegrees, 3);
    }

    [Fact]
    public void Calculate_EyeBelowObstructionTop_FailsEyeNotAboveObstructions()
    {
        var result = new VisibilityLineCalculator().Calculate(Input(eyeZ: 20000));

        Assert.Equal(VisibilityLineCalculationFailure.EyeNotAboveObstructions, result.Failure);
        Assert.False(result.IsSuccess);
    }

    [Fact]
    public void Calculate_SightLineFlatterThanTheTrim_FailsNoWaterlineIntersection()
    {
        // The sight line drops 0.005 per unit forward, the waterline 0.01: they never meet ahead.
        var result = new VisibilityLineCalculator().Calculate(Input(obstructionZ: 24200));

        Assert.Equal(VisibilityLineCalculationFailure.NoWaterlineIntersection, result.Failure);
    }

    private static void AssertPoint(Point3d expected, Point3d actual)
    {
        Assert.True(expected.DistanceTo(actual) < 1e-6, $"expected {expected}, got {actual}");
    }
}
