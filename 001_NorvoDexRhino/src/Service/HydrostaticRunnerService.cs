/*
 * Runs the stability (GM) calculation and the ballast optimization for the ship in a Rhino
 * document and writes the results back. Each run builds a HydrostaticCalculator from the ship
 * directory and loads ship data. It then supplies cargo, tweendeck, crane, tank, store and wind
 * area inputs gathered through IHydrostaticService. Tank and store summaries are stored as user
 * strings on the tank block, and updateTankSummaries refreshes them before RunGm reads them.
 * Results are copied into those same user strings, the GZ curve is updated when it is present, and
 * a one-line summary goes to the command line.
 */
using System.Globalization;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.Hydrostatic;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Service;

public sealed class HydrostaticRunnerService(IHydrostaticService hydrostaticService) : IHydrostaticRunnerService
{
    private readonly IHydrostaticService _hydrostaticService = hydrostaticService;

    public void RunGm(RhinoDoc doc)
    {
        var hydrostaticCalculator = new HydrostaticCalculator(_hydrostaticService.GetPathOfShipDirectory(doc));
        hydrostaticCalculator.LoadShipData();

        // cargo
        var cargoList = _hydrostaticService.GetLoadedCargoMasses(doc);
        hydrostaticCalculator.SetCargoList(cargoList);

        // tweendeck
        var tweendeckList = _hydrostaticService.GetTweendeckMasses(doc);
        hydrostaticCalculator.SetTweendeckList(tweendeckList);

        // cranes
        hydrostaticCalculator.SetCraneList(CollectCraneMasses(doc));

        // The tank and store collectors below parse summary strings from the tank block, so those
        // strings are refreshed first.
        updateTankSummaries(doc);

        // tanks
        var tanklist = CollectTankMassesAndMoments(doc);
        // All tanks reach the calculator as one aggregated Tank that carries the summed mass,
        // centre of gravity and free surface moment.
        hydrostaticCalculator.SetTankList(tanklist);

        // stores
        var storesList = CollectStoresMassesAndMoments(doc);
        hydrostaticCalculator.SetStoreList(storesList);

        // Only the side effect matters here: it recomputes the transverse wind area without
        // drawing it, so the area getters below return current values.
        _ = _hydrostaticService.CalculateTransverseWindArea(doc, drawAreaAndCentroid: false).HasArea;
        hydrostaticCalculator.SetCargoWindArea(
            _hydrostaticService.GetCargoWindArea(doc),
            _hydrostaticService.GetCargoWindAreaZ(doc));

        // run the calculation
        var hydroResults = hydrostaticCalculator.Calculate();
        UpdateHydrostaticTableAndGZCurve(doc, hydroResults);
        WriteCommandLineReport(hydroResults);
    }

    public void updateTankSummaries(RhinoDoc doc)
    {
        var shipDir = _hydrostaticService.GetPathOfShipDirectory(doc);
        var tankUserStrings = _hydrostaticService.GetTankBlockUserStrings(doc);
        var summarizer = new TankSummarizer(shipDir, tankUserStrings);
        // A missing or zero lightship mass causes the tank block attributes to be initialized
        // before summarizing. double.Parse throws if the value is present but not numeric.
        if (tankUserStrings["LIGHTSHIP Mass [t]"] is null ||
            double.Parse(tankUserStrings["LIGHTSHIP Mass [t]"], CultureInfo.InvariantCulture) == 0)
        {
            tankUserStrings = summarizer.InitializeUserAttributesToTankBlock();
        }

        tankUserStrings = summarizer.SummarizeTanks();

        // Writing the strings back lets the collectors read the new summaries from the document.
        _hydrostaticService.SetTankBlockUserStrings(doc, tankUserStrings);
    }

    /// <summary>
    /// Unlike RunGm, this run does not refresh the tank summaries, adds no stores, and does not
    /// recompute the wind area, so it uses the wind area values already stored. It passes the
    /// summarizer's tank list instead of a single aggregated tank.
    /// </summary>
    public void RunBallast(RhinoDoc doc)
    {
        var shipDir = _hydrostaticService.GetPathOfShipDirectory(doc);
        var hydrostaticCalculator = new HydrostaticCalculator(shipDir);
        hydrostaticCalculator.LoadShipData();
        hydrostaticCalculator.SetCargoList(_hydrostaticService.GetLoadedCargoMasses(doc));
        hydrostaticCalculator.SetTweendeckList(_hydrostaticService.GetTweendeckMasses(doc));
        hydrostaticCalculator.SetCraneList(CollectCraneMasses(doc));

        hydrostaticCalculator.SetCargoWindArea(
            _hydrostaticService.GetCargoWindArea(doc),
            _hydrostaticService.GetCargoWindAreaZ(doc));

        var tankUserStrings = _hydrostaticService.GetTankBlockUserStrings(doc);
        var summarizer = new TankSummarizer(shipDir, tankUserStrings);
        if (tankUserStrings["LIGHTSHIP Mass [t]"] is null ||
            double.Parse(tankUserStrings["LIGHTSHIP Mass [t]"], CultureInfo.InvariantCulture) == 0)
        {
            tankUserStrings = summarizer.InitializeUserAttributesToTankBlock();
        }

        var tanklist = summarizer.getTankList();
        hydrostaticCalculator.SetTankList(tanklist);

        hydrostaticCalculator.SetCargoWindArea(
            _hydrostaticService.GetCargoWindArea(doc),
            _hydrostaticService.GetCargoWindAreaZ(doc));

        // Autoballast receives the same tank list the calculator holds. OptimizeBallast returns
        // its results in the same dictionary form as Calculate, so the shared table update and
        // report apply to both runs.
        var autoballast = new Autoballast(hydrostaticCalculator, tanklist);
        autoballast.LoadTankData(shipDir);

        // run the calculation
        var ballastResults = autoballast.OptimizeBallast();
        UpdateHydrostaticTableAndGZCurve(doc, ballastResults);
        WriteCommandLineReport(ballastResults);
    }

    /// <summary>
    /// One jib mass per crane, and the hook mass of an active crane, which stands in for the cargo
    /// it lifts.
    /// </summary>
    private List<(double, Point3d)> CollectCraneMasses(RhinoDoc doc) =>
        _hydrostaticService.GetJibAndHookMassesByCrane(doc)
            .SelectMany(crane => crane.HookMass is { } hook ? new[] { crane.JibMass, hook } : new[] { crane.JibMass })
            .ToList();

    /// <summary>
    /// Stores become a single entry built from the four "700 TOTAL MISC" strings. A missing or
    /// non-numeric value makes double.Parse throw.
    /// </summary>
    private List<(double mass, Point3d lcgTcgVcg)> CollectStoresMassesAndMoments(RhinoDoc doc)
    {
        var storeStrings = _hydrostaticService.GetTankBlockUserStrings(doc); // reuse tank user strings for summary data

        double massStores = double.Parse(storeStrings.Get("700 TOTAL MISC Mass [t]"), CultureInfo.InvariantCulture);
        double lcgStores  = double.Parse(storeStrings.Get("700 TOTAL MISC LCG [m]"),  CultureInfo.InvariantCulture);
        double tcgStores  = double.Parse(storeStrings.Get("700 TOTAL MISC TCG [m]"),  CultureInfo.InvariantCulture);
        double vcgStores  = double.Parse(storeStrings.Get("700 TOTAL MISC VCG [m]"),  CultureInfo.InvariantCulture);

        // Point3d carries LCG, TCG and VCG as X, Y and Z; a mass of 120 with LCG 45.2, TCG 0 and
        // VCG 8.1 gives (120, (45.2, 0, 8.1)).
        var storesMassAndMoments = new List<(double mass, Point3d lcgTcgVcg)>
        {
            (massStores, new Point3d(lcgStores, tcgStores, vcgStores))
        };
        return storesMassAndMoments;
    }

    private List<Tank> CollectTankMassesAndMoments(RhinoDoc doc)
    {
        var tankStrings = _hydrostaticService.GetTankBlockUserStrings(doc); // reuse tank user strings for summary data

        double massTanks = double.Parse(tankStrings.Get("COMPARTMENTS Mass [t]"), CultureInfo.InvariantCulture);
        double lcgTanks  = double.Parse(tankStrings.Get("COMPARTMENTS LCG [m]"),  CultureInfo.InvariantCulture);
        double tcgTanks  = double.Parse(tankStrings.Get("COMPARTMENTS TCG [m]"),  CultureInfo.InvariantCulture);
        double vcgTanks  = double.Parse(tankStrings.Get("COMPARTMENTS VCG [m]"),  CultureInfo.InvariantCulture);
        double fsmTanks  = double.Parse(tankStrings.Get("COMPARTMENTS FSM [tm]"), CultureInfo.InvariantCulture);

        var tanklist = new List<Tank>
        {
            new Tank(0, "various Tanks", massTanks, new Point3d(lcgTanks, tcgTanks, vcgTanks), fsmTanks, "varies")
        };
        return tanklist;
    }

    private void UpdateHydrostaticTableAndGZCurve(RhinoDoc doc, ArchivableDictionary hydroResults)
    {
        // update hydrostatic table part
        var hydroTableStrings = _hydrostaticService.GetTankBlockUserStrings(doc); // reuse tank user strings for hydro data
        // Doubles are stored as invariant-culture text and strings are stored as they are; if both
        // lookups succeed for a key, the string value wins. Values that are neither, such as
        // arrays, are not copied.
        foreach (var key in hydroResults.Keys)
        {
            if (hydroResults.TryGetDouble(key, out var numValue))
            {
                hydroTableStrings[key] = numValue.ToString(CultureInfo.InvariantCulture);
            }

            if (hydroResults.TryGetString(key, out var strValue))
            {
                hydroTableStrings[key] = strValue;
            }
        }

        _hydrostaticService.SetTankBlockUserStrings(doc, hydroTableStrings);

        // update GZ curve
        if (hydroResults.TryGetValue("GZ", out var gzObj) &&
            gzObj is double[] gzCurve &&
            hydroResults.TryGetValue("GZ ANGLES", out var gzAnglesObj) &&
            gzAnglesObj is double[] gzAngles)
        {
            _hydrostaticService.UpdateGZCurve(doc, gzAngles, gzCurve);
        }
    }

    private void WriteCommandLineReport(ArchivableDictionary hydroResults)
    {
        // F2 rounds to two decimals with the current culture, so a draft of 5.126 prints as 5.13.
        // This differs from the invariant-culture text written to the user strings.
        var summary =
            $"Draft: {hydroResults.GetDouble("draft at lpp_2"):F2} m, " +
            $"Trim: {hydroResults.GetDouble("trim"):F2} m, " +
            $"Heel: {hydroResults.GetDouble("heeling"):F2} °, " +
            $"GMc: {hydroResults.GetDouble("gm corr."):F2} m, " +
            $"GMMin: {hydroResults.GetDouble("gm min"):F2} m, " +
            hydroResults.GetString("complyText");

        _hydrostaticService.WriteCommandLineReport( summary );
    }
}
