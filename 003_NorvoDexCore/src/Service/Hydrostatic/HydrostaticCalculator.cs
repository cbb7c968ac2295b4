/*
 * Computes hydrostatics and stability for a loading condition from JSON ship tables. Mass groups
 * feed a result dictionary shared with the mass calculator. From it the class derives trim,
 * drafts, GM, roll period, heel, a GZ spline and its areas, then adds the weather criterion and
 * the pass/fail checks. The constructor seeds every mass group with zeros. LoadShipData must run
 * before Calculate, because HydroTables and CrossCurves stay null until it does. Calculate runs
 * its steps in a fixed order, since each reads keys written by earlier ones, and it returns the
 * same dictionary instance on every call.
 */
using NorvoDex.Core.Dto.Hydrostatic;
using System.Text.Json;
using NorvoDex.Core.Service.Abstraction;
using Math = System.Math;
using Rhino.Collections;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.Hydrostatic;

public class HydrostaticCalculator : IHydrostaticCalculator
{
    private HydrostaticShipDataDTO HydroTables;
    private CrossCurvesDTO CrossCurves;
    private GzCurveInterpolator gzCurve;
    /// <summary>
    /// Single output dictionary, also handed to the MassAndMomentCalculator and IMOWeather; every
    /// step reads earlier results from it by key, so renaming a key breaks the steps that read it.
    /// </summary>
    private ArchivableDictionary result = new();
    private BilinearInterpolator biInterpolator = new();
    private string shipDirectory;
    /// <summary>
    /// Index into TrimList for the computed trim; calculateTrim writes it and calculateDrafts and
    /// calculateGM read it, so those two must run after calculateTrim.
    /// </summary>
    private double trimIndex;
    /// <summary>
    /// Index into DraftList written by calculateDrafts and reused by calculateGM for the KMT
    /// lookup.
    /// </summary>
    private double draftIndex;
    private MassAndMomentCalculator _MassAndMomentCalculator;

    public HydrostaticCalculator(string shipDirectory)
    {
        this.shipDirectory = shipDirectory;
        // The calculator gets this same result instance, which is where the DISPLACEMENT keys read
        // by later steps come from, since this class never writes them.
        _MassAndMomentCalculator = new MassAndMomentCalculator(result);
        // Runs before any ship data is loaded, so every mass group and the tank list already hold
        // an entry even if some Set* methods are never called.
        FillResultWithZeros();
    }

    public void LoadShipData()
    {
        loadHydrostaticTables();
        loadCrossCurves();
    }

    private void loadCrossCurves()
    {
        try
        {
            string path = Path.Combine(shipDirectory, "crosscurves.json");
            string json = File.ReadAllText(path);
            CrossCurves = JsonSerializer.Deserialize<CrossCurvesDTO>(json);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing file or malformed JSON, becomes a plain Exception
            // that carries only the cause's message text.
            throw new Exception("Error loading crossCurve tables: " + ex.Message);
        }
    }

    private void loadHydrostaticTables()
    {
        try
        {
            string path = Path.Combine(shipDirectory, "hydrostatic.json");
            string json = File.ReadAllText(path);
            HydroTables = JsonSerializer.Deserialize<HydrostaticShipDataDTO>(json);

            // The lightship is a single mass at its centre of gravity and replaces the zero
            // LIGHTSHIP entry seeded by FillResultWithZeros.
            List<(double, Point3d)> lightship = new()
            {
                (HydroTables.LightshipMass, new Point3d(HydroTables.LightshipCogX, HydroTables.LightshipCogY, HydroTables.LightshipCogZ))
            };
            _MassAndMomentCalculator.AggregateAndSave("LIGHTSHIP", lightship);
            result.Set("IMO", HydroTables.IMO);
        }
        catch (Exception ex)
        {
            throw new Exception("Error loading hydrostatic tables: " + ex.Message);
        }
    }

    private void FillResultWithZeros()
    {
        List<(double, Point3d)> emptyLoad = new() { (0, new Point3d(0, 0, 0)) };
        // A single placeholder tank stands in until SetTankList supplies the real tanks.
        List<Tank> emptyTanks = new() { new Tank(0, "EmptyTank", 0, new Point3d(0, 0, 0), 0, "waterballast") };
        _MassAndMomentCalculator.AggregateAndSave("LIGHTSHIP", emptyLoad);
        _MassAndMomentCalculator.AggregateAndSave("STORES", emptyLoad);
        _MassAndMomentCalculator.AggregateAndSave("CARGO", emptyLoad);
        _MassAndMomentCalculator.AggregateAndSave("CARGO ON DECK", emptyLoad);
        _MassAndMomentCalculator.AggregateAndSave("CARGO IN HOLD", emptyLoad);
        _MassAndMomentCalculator.AggregateAndSave("TWEENDECK", emptyLoad);
        _MassAndMomentCalculator.AggregateAndSave("CRANES", emptyLoad);
        _MassAndMomentCalculator.SetTankList(emptyTanks);
    }

    public void SetCargoWindArea(double cargoWindArea, double cargoWindAreaZ)
    {
        // IMOWeather adds this area to the hull wind area and weights the wind lever by it at this
        // height.
        result.Set("Cargo Wind Area", cargoWindArea);
        result.Set("Cargo Wind Area Z", cargoWindAreaZ);
    }

    public void SetStoreList(List<(double, Point3d)> stores)
    {
        _MassAndMomentCalculator.AggregateAndSave("STORES", stores);
    }

    public void SetCargoList(List<(double, Point3d, bool)> cargoMasses)
    {
        // The flag splits cargo by location: true goes to CARGO ON DECK, false to CARGO IN HOLD,
        // and CARGO receives every item. For example, (100 t, true) and (50 t, false) put 100 t on
        // deck, 50 t in the hold and both items in CARGO.
        _MassAndMomentCalculator.AggregateAndSave("CARGO ON DECK",
            cargoMasses.Where(c => c.Item3).Select(c => (c.Item1, c.Item2)).ToList());
        _MassAndMomentCalculator.AggregateAndSave("CARGO IN HOLD",
            cargoMasses.Where(c => !c.Item3).Select(c => (c.Item1, c.Item2)).ToList());
        _MassAndMomentCalculator.AggregateAndSave("CARGO",
            cargoMasses.Select(c => (c.Item1, c.Item2)).ToList());
    }

    public void SetTweendeckList(List<(double, Point3d)> tweendecks)
    {
        _MassAndMomentCalculator.AggregateAndSave("TWEENDECK", tweendecks);
    }

    /// <summary>
    /// Each crane's jib, and the load on the hook of an active crane, counted like cargo.
    /// </summary>
    public void SetCraneList(List<(double, Point3d)> craneMasses)
    {
        _MassAndMomentCalculator.AggregateAndSave("CRANES", craneMasses);
    }

    public void SetTankList(List<Tank> tanks)
    {
        _MassAndMomentCalculator.SetTankList(tanks);
    }

    public ArchivableDictionary Calculate()
    {
        // Deadweight totals are computed before displacement totals; the DISPLACEMENT keys that
        // every later step reads come from this pair of calls.
        _MassAndMomentCalculator.calculateDeadweightMomentsCogAndFSM();
        _MassAndMomentCalculator.calculateDisplacementMomentsCogAndFSM();
        // Trim comes first. Drafts need trimIndex, the damage stability limits need the draft, GM
        // needs both indices, roll period and heel need gm corr., and the GZ curve needs kg corr.,
        // trim and draft. Reordering these calls makes a step read stale or missing values.
        calculateTrim();
        calculateDrafts();
        calculateDamageStabilityTrimLimits();
        calculateGM();
        calculateRollPeriod();
        calculateHeel();
        calculateGZ();
        calculateGZAreas();

        try
        {
            // IMOWeather writes into the same result dictionary and reuses the GZ spline that
            // calculateGZ has just built.
            IMOWeather weatherCalculation = new IMOWeather(result, HydroTables, gzCurve);
            weatherCalculation.calculateWeatherCriterion1();
            weatherCalculation.calculateWeatherCriterion2();
            // Runs after the weather calculations because it reads Phi0, Max Phi0 and Area B /
            // Area A, which they write.
            checkIMOStabilityRules();
            checkAllCriteriaFullfilled();
        }
        catch (IMOWeatherException)
        {
            // Weather criterion verification not possible because wind lever doesn't intersect gzcurve.
            result.Set("Wind Phi0 Check", "no value");
            result.Set("Wind GZ Area Check", "no value");
            // On this path checkIMOStabilityRules and checkAllCriteriaFullfilled are skipped, so
            // the non-compliant wording is set directly.
            result.Set("complyText", "Loading Condition does NOT comply with all stated criteria");
        }

        return result;
    }

    private void checkAllCriteriaFullfilled()
    {
        List<string> IMOCriteria = new()
        {
            "Area GZ 30 Check", "Area GZ 40 Check", "Area GZ 30-40 Check",
            "GZ 30 Check", "Max GZ Angle Check", "Intact GM Check",
            "Wind Phi0 Check", "Wind GZ Area Check", "Damstab Check",
            "max draft at lpp_2 check", "max trim check", "min trim check",
            "draft aft min check"
        };

        // Compliance requires every listed key to equal exactly "ok"; one "not ok" or any other
        // value fails the whole condition.
        bool complies = IMOCriteria.All(blockAttribute => result.GetString(blockAttribute) == getOK_notOK_String(true));

        string complyText = $"Loading Condition {(complies ? "complies" : "does NOT comply")} with all stated criteria";
        result.Set("complyText", complyText);
    }

    private void calculateRollPeriod()
    {
        double beam = HydroTables.Beam;
        double draft = result.GetDouble("draft at lpp_2");
        double lpp = HydroTables.Lpp;

        // Empirical coefficient from beam, mean draft and Lpp. For example, B = 20 m, d = 8 m and
        // Lpp = 100 m give 0.373 + 0.0575 - 0.043 = 0.3875; with gm corr. 1.0 the period is 2 *
        // 0.3875 * 20 / 1 = 15.5.
        double C = 0.373 + 0.023 * beam / draft - 0.043 * (lpp / 100);
        // A gm corr. of zero gives an infinite period, and a negative one gives NaN, because
        // Math.Sqrt of a negative number returns NaN.
        double rollPeriod = 2 * C * beam / Math.Sqrt(result.GetDouble("gm corr."));

        result.Set("roll period", Math.Round(rollPeriod, 1));
    }

    private string getOK_notOK_String(bool result)
    {
        // These exact strings are what checkAllCriteriaFullfilled compares against.
        return result ? "ok" : "not ok";
    }

    private void checkIMOStabilityRules()
    {
        // Each check reads a rounded value stored by an earlier step and writes "ok" or "not ok"
        // under a key that checkAllCriteriaFullfilled lists.
        bool gzArea30 = IMOStabilityRules.checkGZArea30(result.GetDouble("Area GZ 30"));
        result.Set("Area GZ 30 Check", getOK_notOK_String(gzArea30));

        bool gzArea40 = IMOStabilityRules.checkGZArea40(result.GetDouble("Area GZ 40"));
        result.Set("Area GZ 40 Check", getOK_notOK_String(gzArea40));

        bool gzArea30_40 = IMOStabilityRules.checkGZArea30_40(result.GetDouble("Area GZ 30"), result.GetDouble("Area GZ 40"));
        result.Set("Area GZ 30-40 Check", getOK_notOK_String(gzArea30_40));

        bool gzmin30 = IMOStabilityRules.checkGZmin30(result.GetDouble("GZ 30"));
        result.Set("GZ 30 Check", getOK_notOK_String(gzmin30));

        bool maxRightingArm = IMOStabilityRules.checkMaxRightingArm(result.GetDouble("Max GZ Angle"));
        result.Set("Max GZ Angle Check", getOK_notOK_String(maxRightingArm));

        bool intactGM = IMOStabilityRules.checkIntact(result.GetDouble("gm corr."));
        result.Set("Intact GM Check", getOK_notOK_String(intactGM));

        bool phi0 = IMOStabilityRules.checkPhi0(result.GetDouble("Phi0"), result.GetDouble("Max Phi0"));
        result.Set("Wind Phi0 Check", getOK_notOK_String(phi0));

        bool windArea = IMOStabilityRules.checkWindArea(result.GetDouble("Area B / Area A"));
        result.Set("Wind GZ Area Check", getOK_notOK_String(windArea));

        bool damstab = IMOStabilityRules.checkDamstab(result.GetDouble("gm corr."), result.GetDouble("gm min"));
        result.Set("Damstab Check", getOK_notOK_String(damstab));
    }

    /// <summary>
    /// Calculate GZ area from 0 to 30 and 0 to 40 degrees, and find max GZ value.
    /// Uses cubic spline integration and sampled maximum finding.
    /// </summary>
    private void calculateGZAreas()
    {
        // Cubic spline integration, converted from m·degree to m·rad
        double areaGZ30 = gzCurve.CalculateArea(0, 30) / 180 * Math.PI;
        double areaGZ40 = gzCurve.CalculateArea(0, 40) / 180 * Math.PI;
        // The 30 to 40 degree area is the difference of the two integrals, both starting at 0
        // degrees.
        double areaGZ30_40 = areaGZ40 - areaGZ30;

        // Max finding with 1000 sampling steps
        double gz30 = gzCurve.GetGZ(30);
        // The search covers only 0 to 60 degrees, so a curve still rising at 60 reports its
        // maximum there. The angle is resolved to the 0.06 degree sampling step.
        var (maxGZ, maxGZAngle) = gzCurve.FindMaximum(0, 60);

        result.Set("Area GZ 30", Math.Round(areaGZ30, 3));
        result.Set("Area GZ 40", Math.Round(areaGZ40, 3));
        result.Set("Area GZ 30-40", Math.Round(areaGZ30_40, 3));
        result.Set("GZ 30", Math.Round(gz30, 3));
        result.Set("Max GZ", Math.Round(maxGZ, 3));
        result.Set("Max GZ Angle", Math.Round(maxGZAngle, 3));
    }

    /// <summary>
    /// Calculate GZ curve using cubic spline interpolation (GzCurveInterpolator).
    /// Uses CubicSpline.InterpolateNatural for C2 continuity (continuous second derivatives).
    /// </summary>
    /// <remarks>
    /// The cubic spline approach provides:
    /// - C2 continuity for smooth curves
    /// - Interpolation between crosscurve points
    /// - Maximum finding for IMO stability criteria
    /// </remarks>
    private void calculateGZ()
    {
        int nAngles = CrossCurves.Angle.Length;
        double[] kn = new double[nAngles];
        double[] gz = new double[nAngles];
        double[] angles = CrossCurves.Angle;

        double draft = result.GetDouble("draft at lpp_2");
        double disp = result.GetDouble("DISPLACEMENT Mass [t]");

        // Bilinear index lookup maps the ship's trim and displacement values to the crosscurve table indices
        double i1 = biInterpolator.GetIndex(CrossCurves.Trim, result.GetDouble("trim"));
        double i2 = 0;

        // Determine draft table rows and cross curve displacement rows
        if (CrossCurves.Displacement != null)
        {
            // A displacement table is used in preference to a draft table when the JSON supplies
            // both.
            i2 = biInterpolator.GetIndex(CrossCurves.Displacement, disp);
        }
        else if (CrossCurves.Draft != null)
        {
            i2 = biInterpolator.GetIndex(CrossCurves.Draft, draft);
        }
        else
        {
            throw new Exception("Could not find draft table or displacement Table in crosscurves.json");
        }

        // Extract KN values for each heel angle
        for (int i = 0; i < nAngles; i++)
        {
            double angleRad = CrossCurves.Angle[i] / 180.0 * Math.PI;
            kn[i] = biInterpolator.Interpolate3d(CrossCurves.Kn, i1, i2, i);
            // GZ = KN - KG * sin(heel), using kg corr. so that free surface is included. For
            // example, KN 5.0 m at 30 degrees with kg corr. 8.0 m gives 5.0 - 8.0 * 0.5 = 1.0 m.
            gz[i] = kn[i] - result.GetDouble("kg corr.") * Math.Sin(angleRad);
        }

        // Create GzCurveInterpolator with spline interpolation
        gzCurve = new GzCurveInterpolator(angles, gz);

        // Store values for reporting
        result.Set("KN", kn);
        result.Set("GZ", gz);
        result.Set("GZ ANGLES", angles);
    }

    private void calculateTrim()
    {
        double disp = result.GetDouble("DISPLACEMENT Mass [t]");
        double lcg = result.GetDouble("DISPLACEMENT LCG [m]");
        // Rounding picks the whole table row nearest to zero trim, so the trim is computed from
        // LCB and MCT at that row even when 0 is not an exact TrimList entry.
        int zeroTrimIndex = (int)Math.Round(biInterpolator.GetIndex(HydroTables.TrimList, 0));
        double displacementIndex = biInterpolator.GetIndex(HydroTables.DisplacementTable[zeroTrimIndex], disp);
        double lcb0 = biInterpolator.Interpolate2d(HydroTables.LcbTable, zeroTrimIndex, displacementIndex);
        double mct0 = biInterpolator.Interpolate2d(HydroTables.MctTable, zeroTrimIndex, displacementIndex);
        // Trimming moment divided by the moment to change trim. For example, 10000 t with LCG 60.5
        // m, LCB 60.0 m and MCT 200 gives 10000 * 0.5 / 200 / 100 = 0.25. The result is positive
        // when LCG exceeds LCB, given a positive MCT.
        double trim = disp * (lcg - lcb0) / mct0 / 100;
        // This index, for the actual trim rather than zero, drives the draft, LCF, LCB and KMT
        // lookups.
        trimIndex = biInterpolator.GetIndex(HydroTables.TrimList, trim);

        result.Set("trim", Math.Round(trim, 3));
        result.Set("mct", Math.Round(mct0, 3));
    }


    private void calculateDamageStabilityTrimLimits()
    {
        double draft = result.GetDouble("draft at lpp_2");
        // The limits are looked up by mean draft alone, and the trim compared against them is the
        // rounded value that calculateTrim stored.
        double damstabIndex = biInterpolator.GetIndex(HydroTables.DamageStabilityDrafts, draft);
        double trimAft = biInterpolator.Interpolate1d(HydroTables.DamageStabilityTrimMin, damstabIndex);
        double trimFwd = biInterpolator.Interpolate1d(HydroTables.DamageStabilityTrimMax, damstabIndex);

        result.Set("max trim", Math.Round(trimFwd, 3));
        // Both checks are ok only when trim lies within min trim and max trim inclusive.
        bool maxTrim = result.GetDouble("trim") <= trimFwd;
        result.Set("max trim check", getOK_notOK_String(maxTrim));
        result.Set("min trim", Math.Round(trimAft, 3));
        bool minTrim = result.GetDouble("trim") >= trimAft;
        result.Set("min trim check", getOK_notOK_String(minTrim));
    }

    private void calculateDrafts()
    {
        double trim = result.GetDouble("trim");
        double disp = result.GetDouble("DISPLACEMENT Mass [t]");
        // The result serves below as a position in DraftList, and it depends on trimIndex having
        // been set by calculateTrim.
        draftIndex = biInterpolator.calculateXIndex(HydroTables.DisplacementTable, HydroTables.TrimList, trimIndex, disp);

        double draft = biInterpolator.Interpolate1d(HydroTables.DraftList, draftIndex);
        double lpp = HydroTables.Lpp;
        double lcf = biInterpolator.Interpolate2d(HydroTables.LcfTable, trimIndex, draftIndex);
        // Drafts at the perpendiculars rotate about LCF, measured from the aft perpendicular. For
        // example, draft 8 m, trim 1 m, LCF 50 m and Lpp 100 m give AP 7.5 m and FP 8.5 m, so FP
        // minus AP equals trim.
        double draftAP = draft - trim * lcf / lpp;
        double draftFP = draft + trim * (lpp - lcf) / lpp;
        double lcb = biInterpolator.Interpolate2d(HydroTables.LcbTable, trimIndex, draftIndex);

        result.Set("draft at lpp_2", Math.Round(draft, 3));
        result.Set("draft at AP", Math.Round(draftAP, 3));
        result.Set("draft at FP", Math.Round(draftFP, 3));
        result.Set("lcf", Math.Round(lcf, 3));
        result.Set("lcb", Math.Round(lcb, 3));

        result.Set("max draft at lpp_2", Math.Round(HydroTables.draftLpp2Max, 3));
        // Compares the rounded stored draft, not the raw value, against the limit; the draft at AP
        // check below does the same.
        bool maxDraft = result.GetDouble("draft at lpp_2") <= HydroTables.draftLpp2Max;
        result.Set("max draft at lpp_2 check", getOK_notOK_String(maxDraft));

        result.Set("draft aft min", Math.Round(HydroTables.DraftAftMin, 3));
        bool draftAftMin = result.GetDouble("draft at AP") >= HydroTables.DraftAftMin;
        result.Set("draft aft min check", getOK_notOK_String(draftAftMin));
    }

    private void calculateGM()
    {
        double kg = result.GetDouble("DISPLACEMENT VCG [m]");
        double fsm = result.GetDouble("DISPLACEMENT FSM [tm]");
        double disp = result.GetDouble("DISPLACEMENT Mass [t]");

        double kmt = biInterpolator.Interpolate2d(HydroTables.KmtTable, trimIndex, draftIndex);
        double gm = kmt - kg;
        // The free surface moment divided by displacement is subtracted as a virtual rise of G.
        // For example, KMT 10 m, KG 8 m, FSM 500 tm and 10000 t give gm 2.0 m and gm corr. 1.95 m.
        double gmCorr = kmt - kg - fsm / disp;

        double damstabIndex = biInterpolator.GetIndex(HydroTables.DamageStabilityDrafts, result.GetDouble("draft at lpp_2"));
        // gm min is the damage stability requirement at the current draft; checkIMOStabilityRules
        // compares it with gm corr.
        double min_gm = biInterpolator.Interpolate1d(HydroTables.DamageStabilityMinGMs, damstabIndex);

        result.Set("kmt", Math.Round(kmt, 3));
        result.Set("gm", Math.Round(gm, 3));
        result.Set("gm corr.", Math.Round(gmCorr, 3));
        result.Set("FS corr", Math.Round(gm - gmCorr));

        result.Set("kg", Math.Round(kg, 3));
        // kg corr. is stored here because calculateGZ reads it, which is why calculateGM must run
        // before calculateGZ.
        result.Set("kg corr.", Math.Round(kg + fsm / disp, 3));
        result.Set("FS corr", Math.Round(fsm / disp, 3));

        result.Set("gm min", Math.Round(min_gm, 3));
    }

    private void calculateHeel()
    {
        double tcg = result.GetDouble("DISPLACEMENT TCG [m]");
        double gmCorr = result.GetDouble("gm corr.");
        // Heel angle from the transverse G offset and corrected GM, converted to degrees. For
        // example, TCG 0.1 m with gm corr. 1.0 m gives atan(0.1), about 5.71 degrees; a negative
        // gm corr. flips the sign.
        double heel = Math.Atan(tcg / gmCorr) / Math.PI * 180.0;

        result.Set("heeling", Math.Round(heel, 2));
    }
}
