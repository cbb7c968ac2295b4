/*
 * Evaluates the weather criterion. It derives a wind heeling lever from hull and cargo wind area,
 * finds the steady heel where the GZ spline meets that lever, and takes a gust lever 1.5 times
 * larger. It then computes a roll angle from tabulated factors and the ratio of the GZ areas
 * beyond and before the gust crossing. It reads earlier values from the result dictionary shared
 * with HydrostaticCalculator and writes its own values back there. calculateWeatherCriterion1 must
 * run before calculateWeatherCriterion2, which reads Lw1 and Phi0. When the GZ curve does not
 * reach a lever line, it throws IMOWeatherException.
 */
using NorvoDex.Core.Dto.Hydrostatic;
using Rhino.Collections;

namespace NorvoDex.Core.Service.Hydrostatic;

public class IMOWeatherException : Exception
{
    public IMOWeatherException(string message) : base(message) { }
}

class IMOWeather
{
    private ArchivableDictionary results;
    private HydrostaticShipDataDTO hydroTables;
    private GzCurveInterpolator gzCurve;
    private readonly BilinearInterpolator interpolator = new BilinearInterpolator();

    private static readonly double PHI2CRITERIA50DEGREES = 50;

    /// <summary>
    /// Each _x/_y pair is a lookup table: GetIndex locates the input among the _x breakpoints, and
    /// Interpolate1d reads the matching _y value at that index.
    /// </summary>
    private static readonly double[] k_x = { 0, 1.00, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0 };
    private static readonly double[] k_y = { 1, 0.98, 0.95, 0.88, 0.79, 0.74, 0.72, 0.70 };

    private static readonly double[] X1_x = { 2.4, 2.5, 2.6, 2.7, 2.8, 2.9, 3.0, 3.1, 3.2, 3.3, 3.4, 3.5 };
    private static readonly double[] X1_y = { 1.0, 0.98, 0.96, 0.95, 0.93, 0.91, 0.9, 0.88, 0.86, 0.84, 0.82, 0.80 };

    private static readonly double[] X2_x = { 0.45, 0.5, 0.55, 0.6, 0.65, 0.7 };
    private static readonly double[] X2_y = { 0.75, 0.82, 0.89, 0.95, 0.97, 1.0 };

    private static readonly double[] s_x = { 6, 7, 8, 12, 14, 16, 18, 20 };
    private static readonly double[] s_y = { 0.1, 0.098, 0.093, 0.065, 0.053, 0.044, 0.038, 0.035 };

    public IMOWeather(ArchivableDictionary result, HydrostaticShipDataDTO hydroTables, GzCurveInterpolator gzCurve)
    {
        results = result;
        this.hydroTables = hydroTables;
        this.gzCurve = gzCurve;
    }

    public void calculateWeatherCriterion1()
    {
        results.Set("Max Phi0", getMaxPhi0());
        results.Set("Wind Area", Math.Round(getWindArea(), 1));
        results.Set("Wind Lever", Math.Round(getWindLever(), 2));
        results.Set("Lw1", CalculateLw1());
        // Order matters: Lw1 reads Wind Area and Wind Lever back from the dictionary after they
        // are rounded, and getPhi0 reads Lw1.
        results.Set("Phi0", Math.Round(getPhi0(), 2));
    }

    private double CalculateLw1()
    {
        // Wind pressure 504 times area times height, converted from N·m to t·m and divided by
        // displacement. For example, 1000 m², 10 m and 10000 t give 504 * 1000 * 10 / 1000 / 9.81
        // / 10000, about 0.051 m.
        return 504 * results.GetDouble("Wind Area") * results.GetDouble("Wind Lever") / 1000 / 9.81 /
               results.GetDouble("DISPLACEMENT Mass [t]");
    }

    public void calculateWeatherCriterion2()
    {
        var lw2 = results.GetDouble("Lw1") * 1.5;
        results.Set("Lw2", lw2);
        var phi0 = results.GetDouble("Phi0");
        var phi1 = getPhi1();
        
        // Intersection finding using GzCurveInterpolator
        var onLw2 = gzCurve.FindIntersectionWithYValue(lw2);
        if (onLw2.Count < 1)
            throw new IMOWeatherException("Could not find any intersection with LW2");
        
        double phi2;
        // With a single crossing of Lw2, the second angle defaults to 70 degrees, which the cap
        // below then reduces.
        if (onLw2.Count < 2)
            phi2 = 70;
        else
            phi2 = onLw2[1];
        
        // phi3 is the smallest of phi2, 50 and getPhiF, so it never exceeds 50 degrees. Area B
        // below is the GZ area above Lw2 from the first crossing to phi3, converted to m·rad.
        double phi3 = new[] { phi2, PHI2CRITERIA50DEGREES, getPhiF() }.Min();
        
        // Cubic spline integration for area calculation
        double areaB = (gzCurve.CalculateArea(onLw2[0], phi3) - lw2 * (phi3 - onLw2[0])) * Math.PI / 180.0;

        // Area A lies between Lw2 and the GZ curve from phi0 - phi1 (held in phiDownFlooding) to
        // the first Lw2 crossing. The integral to phiDownFlooding, plus the lever rectangle, minus
        // the integral to the crossing equals the integral of Lw2 minus GZ over that span.
        double phiDownFlooding = phi0 - phi1;
        double areaA = gzCurve.CalculateArea(0, phiDownFlooding);
        areaA += (phi1 - phi0 + onLw2[0]) * lw2;
        areaA -= gzCurve.CalculateArea(0, onLw2[0]);
        areaA *= Math.PI / 180.0;

        // Stored rounded to two decimals, so a ratio of 0.996 already reaches the 1.0 threshold in
        // the later check.
        results.Set("Area B / Area A", Math.Round(areaB / areaA, 2));
    }

    private double getPhi1()
    {
        var k = getK();
        var x1 = getX1();
        var x2 = getX2();
        var s = GetS();
        var r = GetR();
        // Roll angle in degrees. For example, k, X1, X2 and r all equal to 1 with s = 0.035 give
        // 109 * sqrt(0.035), about 20.4.
        return 109.0 * k * x1 * x2 * Math.Sqrt(r * s);
    }

    private double GetR()
    {
        // r grows with the height of the displacement VCG above the mean draft; a VCG equal to the
        // draft gives 0.73.
        return 0.73 + 0.6 * (results.GetDouble("DISPLACEMENT VCG [m]") - results.GetDouble("draft at lpp_2")) / results.GetDouble("draft at lpp_2");
    }

    private double GetS()
    {
        var rollPeriod = results.GetDouble("roll period");
        var index = interpolator.GetIndex(s_x, rollPeriod);

        return interpolator.Interpolate1d(s_y, index);
    }

    private double getX2()
    {
        var disp = results.GetDouble("DISPLACEMENT Mass [t]");
        // Ratio of displacement mass to Beam × Lpp × draft, used as the input to the X2 table.
        var cD = disp / hydroTables.Beam / hydroTables.Lpp / results.GetDouble("draft at lpp_2");
        var index = interpolator.GetIndex(X2_x, cD);
        var result = interpolator.Interpolate1d(X2_y, index);

        return result;
    }

    private double getX1()
    {
        var index = interpolator.GetIndex(X1_x, (hydroTables.Beam / results.GetDouble("draft at lpp_2")));

        return interpolator.Interpolate1d(X1_y, index);
    }

    private double getPhiF()
    {
        return 50;
    }

    private double getK()
    {
        var bilgeKeelArea = hydroTables.BilgeKeelArea;
        // Bilge keel area as a percentage of Lpp × Beam; a zero area gives ratio 0, the first k_x
        // entry, which pairs with k_y 1.
        var bilgeKeelRatio = bilgeKeelArea * 100 / hydroTables.Lpp / hydroTables.Beam;

        var index = interpolator.GetIndex(k_x, bilgeKeelRatio);

        return interpolator.Interpolate1d(k_y, index);
    }

    private double getPhi0()
    {
        double lw1 = results.GetDouble("Lw1");
        // Intersection finding using GzCurveInterpolator
        var intersectionsPX = gzCurve.FindIntersectionWithYValue(lw1);
        
        if (intersectionsPX.Count == 0)
            throw new IMOWeatherException("Could not find intersection of GZ curve with LW1 line to determine phi0");
        // Only the first crossing is taken as the steady heel angle; any later crossings are
        // ignored.
        return intersectionsPX[0];
    }

    private double getMaxPhi0()
    {
        return 16d;
    }

    private double getWindLever()
    {
        var index = interpolator.GetIndex(hydroTables.WindAreaDrafts, results.GetDouble("draft at lpp_2"));
        var windAreaZ = interpolator.Interpolate1d(hydroTables.WindAreaZ, index);
        var windArea = interpolator.Interpolate1d(hydroTables.WindAreas, index);
        // Combine hull and cargo wind area moments
        var productAreaZRand = windArea * windAreaZ;
        var productAreaZCargo = results.GetDouble("Cargo Wind Area") * results.GetDouble("Cargo Wind Area Z");

        // The wind lever is the area-weighted height of hull and cargo wind area. For example,
        // hull 800 m² at 10 m with cargo 200 m² at 15 m gives (8000 + 3000) / 1000 = 11 m.
        return (productAreaZRand + productAreaZCargo) / (windArea + results.GetDouble("Cargo Wind Area"));
    }

    private double getWindArea()
    {
        var index = interpolator.GetIndex(hydroTables.WindAreaDrafts, results.GetDouble("draft at lpp_2"));
        return interpolator.Interpolate1d(hydroTables.WindAreas, index) + results.GetDouble("Cargo Wind Area");
    }
}
