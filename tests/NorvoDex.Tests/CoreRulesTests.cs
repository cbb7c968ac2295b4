using NorvoDex.Core.Config;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.CraneDto.SlingForceDto;
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Service;
using NorvoDex.Core.Service.CraneRigging;
using NorvoDex.Core.Service.Hydrostatic;
using Rhino.Geometry;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// The Core rules the lashing report, crane rigging and hydrostatics jobs rest on, against figures
/// worked by hand from the rules.
/// </summary>
public class CoreRulesTests
{
    /// <summary>
    /// The shipped defaults (CSS Code Annex 13): Lpp 100 m, 12 kn, B/GM 20/2 = 10, on deck low at
    /// 0.5 L, 50 t, mu 0.3, a = 1.5 m, b = 1 m; two lashings of MSL 100 kN at alpha 40, beta 30,
    /// d 1 m, one port/forward and one starboard/aft.
    /// Speed-length factor (0.2·12/√100 + (34 − 600/100)/100) / 0.58 = 0.52 / 0.58;
    /// a_y = 6.1 · 1.14 · 0.52/0.58 = 6.2346, a_x = 2.9 · 0.52/0.58 = 2.6, a_z = 4.3 · 0.52/0.58 = 3.8552;
    /// F_y = 50 · 6.2346 = 311.73 kN, F_x = 130 kN, tipping moment 1.5 · 311.73 = 467.60 kNm;
    /// mu·m·g = 0.3 · 490.5 = 147.15 kN; mu·(m·g − m·a_z) = 0.3 · (490.5 − 192.76) = 89.32 kN.
    /// </summary>
    private static LashingSnapshot CalculateShippedDefaults(LashingCalculationMethod method)
    {
        var config = LashingReportConfigProvider.Get();
        var defaults = config.Defaults;
        var input = new LashingReportInput
        {
            SelectedCalculationMethod = method,
            SelectedVerticalPosition = defaults.SelectedVerticalPosition,
            SelectedLongitudinalPosition = defaults.SelectedLongitudinalPosition,
            Lpp = defaults.Lpp,
            Beam = defaults.Beam,
            Speed = defaults.Speed,
            Gm = defaults.Gm,
            CargoMass = defaults.CargoMass,
            Friction = defaults.Friction,
            TippingLeverArm = defaults.TippingLeverArm,
            StabilityLeverArm = defaults.StabilityLeverArm,
            Lashings = defaults.Lashings.Select(lashing => new LashingInputData
            {
                Number = lashing.Number,
                MaxSecuringLoad = lashing.MaxSecuringLoad ?? 0,
                VerticalAngle = lashing.VerticalAngle ?? 0,
                HorizontalAngle = lashing.HorizontalAngle ?? 0,
                HorizontalDistance = lashing.HorizontalDistance ?? 0,
                TransverseDirection = LashingCodeMapper.ToTransverseDirection(lashing.TransverseDirectionCode),
                LongitudinalDirection = LashingCodeMapper.ToLongitudinalDirection(lashing.LongitudinalDirectionCode),
            }).ToArray(),
        };

        return LashingReportCalculatorFactory.Create(config).Calculate(input);
    }

    [Fact]
    public void LashingReport_AdvancedMethod_TwoLashingsOnShippedDefaults()
    {
        var snapshot = CalculateShippedDefaults(LashingCalculationMethod.Advanced);

        Assert.Equal(6.2346, snapshot.TransverseAcceleration, 0.0005);
        Assert.Equal(311.731, snapshot.TransverseForce, 0.005);
        Assert.Equal(130.0, snapshot.LongitudinalForce, 6);
        // CS = 100 / 1.5 = 66.667; f = 0.3·sin 40 + cos 40 = 0.95888; each side 147.15 + 63.925.
        Assert.Equal(211.075, snapshot.TransverseCapacityPort, 0.005);
        Assert.Equal(211.075, snapshot.TransverseCapacityStarboard, 0.005);
        Assert.Equal("Not OK", snapshot.TransverseCapacityPortStatus);
        // A lashing with a side counts only on that side, so fore and aft rest on friction alone.
        Assert.Equal(89.322, snapshot.LongitudinalCapacityForward, 0.005);
        Assert.Equal("Not OK", snapshot.LongitudinalCapacityForwardStatus);
        // b·m·g + CS·d·sin 40 = 490.5 + 66.667 · 0.64279 = 533.353 >= 467.60.
        Assert.Equal(533.353, snapshot.TippingCapacityPort, 0.005);
        Assert.Equal("OK", snapshot.TippingCapacityPortStatus);
    }

    [Fact]
    public void LashingReport_AlternativeMethod_TwoLashingsOnShippedDefaults()
    {
        var snapshot = CalculateShippedDefaults(LashingCalculationMethod.Alternative);

        // CS = 100 / 1.35 = 74.074; f_y = 0.3·sin 40 + cos 40·cos 30 = 0.85625,
        // f_x = 0.3·sin 40 + cos 40·sin 30 = 0.57586.
        Assert.Equal(210.576, snapshot.TransverseCapacityPort, 0.005);
        Assert.Equal(131.979, snapshot.LongitudinalCapacityForward, 0.005);
        Assert.Equal("OK", snapshot.LongitudinalCapacityForwardStatus);
        // Lever d·sin(atan(tan 40 / cos 30)) = 0.69585; 490.5 + 0.9 · 74.074 · 0.69585 = 536.890.
        Assert.Equal(536.890, snapshot.TippingCapacityPort, 0.005);
    }

    [Fact]
    public void SlingForces_SymmetricFourPointLift_EachSlingCarriesAQuarter()
    {
        // Lifting points 3 m x 4 m around the COG, hook 6 m above them: each sling is 6.5 m long
        // (2.5-6-6.5), so tension = (400 / 4) · 6.5 / 6 = 108.333 kN.
        var hook = new Point3d(0, 0, 6000);
        var liftingPoints = new[]
        {
            new Point3d(-1500, -2000, 0),
            new Point3d(1500, -2000, 0),
            new Point3d(1500, 2000, 0),
            new Point3d(-1500, 2000, 0),
        };
        var calculator = SlingForceCalculatorFactory.Resolve(1, new RiggingInput { RiggingType = RiggingType.SlingsOnly });
        Assert.NotNull(calculator);

        var result = calculator!.Calculate(new SlingForceInput
        {
            CargoWeightKn = 400,
            CargoCogMm = new Point3d(0, 0, 1000),
            LiftingPointsMm = liftingPoints,
            SlingLines = liftingPoints.Select(point => new Line(point, hook)).ToArray(),
            HookIndexBySling = new[] { 0, 0, 0, 0 },
        });

        Assert.True(result.IsFeasible, result.Error ?? result.Warning);
        Assert.Equal(4, result.Slings.Count);
        Assert.All(result.Slings, sling =>
        {
            Assert.Equal(100.0, sling.VerticalReactionKn, 6);
            Assert.Equal(108.3333, sling.TensionKn, 0.0005);
        });
        Assert.Equal(400.0, result.Slings.Sum(sling => sling.ForceOnCargoKn.Z), 6);
        var hookReaction = Assert.Single(result.HookReactions);
        Assert.Equal(400.0, hookReaction.LoadKn, 6);
    }

    [Fact]
    public void HydrostaticLookup_BetweenTrimRowsAndDraftColumns()
    {
        // Rows are trims -1, 0, 1 m, columns drafts 4 and 6 m. Trim 0.5 m lies half way between
        // rows 0 and 1 m, where 1650 t is half way between 1150 and 2150 t: draft 5 m, and KMT half
        // way between (10.5, 12.5), i.e. 11.5 m.
        double[] trimList = { -1, 0, 1 };
        double[] draftList = { 4, 6 };
        double[][] displacementTable = { new double[] { 1000, 2000 }, new double[] { 1100, 2100 }, new double[] { 1200, 2200 } };
        double[][] kmtTable = { new double[] { 9, 11 }, new double[] { 10, 12 }, new double[] { 11, 13 } };
        var interpolator = new BilinearInterpolator();

        // The same calls, in the same order, as HydrostaticCalculator's trim and draft steps.
        var trimIndex = interpolator.GetIndex(trimList, 0.5);
        var draftIndex = interpolator.calculateXIndex(displacementTable, trimList, trimIndex, 1650);

        Assert.Equal(1.5, trimIndex, 9);
        Assert.Equal(5.0, interpolator.Interpolate1d(draftList, draftIndex), 9);
        Assert.Equal(11.5, interpolator.Interpolate2d(kmtTable, trimIndex, draftIndex), 9);
    }
}
