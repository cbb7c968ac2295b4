using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using NorvoDex.Core.Constants;
using NorvoDex.Plugin.Commands.Hydrostatic;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// Gm and Ballast on the sample ship (box barge 100 x 20 m, 2050 t per metre of draft, KMT 12 m,
/// MCT 170 tm, LCB = LCF = 50 m; lightship 2050 t at x 50, z 4; two empty 205 t ballast tanks at
/// x 5 and x 95) with two 1025 t cargo boxes 10 x 10 x 4 m standing on the 8 m deck, CoG 10 m up.
/// </summary>
[Collection("Plugin")]
public class HydrostaticTests
{
    private readonly PluginFixture _fixture;

    public HydrostaticTests(PluginFixture fixture) => _fixture = fixture;

    [Fact]
    public void Gm_TwoCargoBoxes_WritesHandWorkedConditionOnBothReportBlocks()
    {
        var doc = ShipDocument(forwardCargoX: 70);

        var output = Run(new Gm(), doc, Result.Success);

        // 2050 + 2 x 1025 = 4100 t: draft 2 m; LCG (2050·50 + 1025·30 + 1025·70) / 4100 = 50 = LCB:
        // no trim; KG (2050·4 + 2050·10) / 4100 = 7 m, GM = 12 - 7 = 5 m, no free surface.
        var report = ReportStrings(doc, "Report_Hydrostatics");
        Assert.Equal("4100", report["DISPLACEMENT Mass [t]"]);
        Assert.Equal("2", report["draft at lpp_2"]);
        Assert.Equal("0", report["trim"]);
        Assert.Equal("0", report["heeling"]);
        Assert.Equal("5", report["gm corr."]);
        // Two boxes 10 m long, 4 m above the deck: 80 m² at 10 m.
        Assert.Equal("80", report["Cargo Wind Area"]);
        Assert.Equal("10", report["Cargo Wind Area Z"]);
        Assert.Equal("5", ReportStrings(doc, "Report_Compartments")["gm corr."]);
        // GZ = 5 sin(30°) = 2.5 m.
        Assert.Equal("2.5", report["GZ 30"]);
        Assert.Single(doc.Objects, o => o.Attributes.Name == "gzCurve" && o.Attributes.Space == ActiveSpace.PageSpace);
        Assert.Contains("Draft: 2.00 m, Trim: 0.00 m, Heel: 0.00 °, GMc: 5.00 m", output);
    }

    [Fact]
    public void Gm_LightShipTrimmedByTheHead_DoesNotComplyWithTheAftDraftMinimum()
    {
        // Lightship and one 100 t box at x 95: 2150 t, draft 1.05 m; LCG (2050·50 + 100·95) / 2150
        // = 52.09, trim 0.26 m by the head (under the 1 m limit), draft at AP 1.05 - 0.26 / 2 = 0.92
        // m, under the 1 m minimum. Every other criterion passes.
        var doc = ShipDocument(forwardCargoX: 95, aftCargoWeight: 0, forwardCargoWeight: 100);

        var output = Run(new Gm(), doc, Result.Success);

        var report = ReportStrings(doc, "Report_Hydrostatics");
        Assert.Equal(("0.917", "not ok", "ok"), (report["draft at AP"], report["draft aft min check"], report["max trim check"]));
        Assert.Contains("Loading Condition does NOT comply with all stated criteria", output);
    }

    [Fact]
    public void Gm_OneCraneLiftingACargo_CountsTheJibAndTheHookLoad()
    {
        // Crane 1 (pivot x 35, y 7, z 20 m; 30 m jib of 25 t hinged 2 m out, its CoG half way;
        // sheave 0.5 m beyond the jib head) lifts a 75 t box whose CoG is 17.5 m out at y 7: the jib
        // stays at 60°. The box now hangs at the hook, 0.5 m above the sheave: z 20 + 30 sin 60° +
        // 0.5 = 46.48 m; the jib's CoG is at z 20 + 15 sin 60° = 32.99 m.
        var doc = ShipDocument(forwardCargoX: 70);
        CraneTests.AddCrane(doc, 1, new Point3d(35000, 7000, 20000), 0, 60);
        var lifted = AddCargo(doc, "C", 52.5, 7, weight: 75);
        var input = new NorvoDex.Core.Dto.CraneDto.RiggingInput
        {
            RiggingType = RiggingType.SlingsOnly, SlingLengthToCargoMm = 8000, SlingLengthToleranceMm = 500
        };
        var rigged = _fixture.Services.GetRequiredService<ICraneRiggingBuilderService>().CreateRigging(doc, lifted, new[] { 1 }, input);
        Assert.True(rigged.success, rigged.errorMessage);

        var output = Run(new Gm(), doc, Result.Success);

        // 2050 + 2 x 1025 + 25 + 75 = 4200 t; TCG (25 + 75) x 7 / 4200 = 0.17 m; KG (2050·4 +
        // 2050·10 + 25·32.99 + 75·46.48) / 4200 = 7.86 m, GM 12 - 7.86 = 4.14 m, heel
        // atan(0.17 / 4.14) = 2.35°.
        var report = ReportStrings(doc, "Report_Hydrostatics");
        Assert.Equal("4200", report["DISPLACEMENT Mass [t]"]);
        Assert.Equal("100", report["CRANES Mass [t]"]);
        Assert.Equal("2050", report["CARGO Mass [t]"]);
        Assert.Equal("0.17", report["DISPLACEMENT TCG [m]"]);
        Assert.Equal("7.86", report["DISPLACEMENT VCG [m]"]);
        Assert.Equal("2.35", report["heeling"]);
        Assert.Contains("Heel: 2.35 °", output);
    }

    [Fact]
    public void Ballast_CargoForward_FillsTheAftTankUntilTheShipNoLongerTrimsByTheHead()
    {
        // Forward box at x 71: LCG (2050·50 + 1025·30 + 1025·71) / 4100 = 50.25, trim +0.06 m by the
        // head. Ballast goes 1 t at a time into the aft tank (x 5) until the LCG, rounded to 0.01,
        // is 50: (206025 + 5w) / (4100 + w) < 50.005 first at w = 23 (LCG 49.998, trim 0).
        var doc = ShipDocument(forwardCargoX: 71);

        Run(new Ballast(), doc, Result.Success);

        var report = ReportStrings(doc, "Report_Hydrostatics");
        Assert.Equal("23", report["001 WB AFT Mass [t]"]);
        Assert.Equal("0", report["002 WB FWD Mass [t]"]);
        Assert.Equal("23", report["100 TOTAL W.BALLAST Mass [t]"]);
        Assert.Equal("4123", report["DISPLACEMENT Mass [t]"]);
        Assert.Equal("0", report["trim"]);
    }

    [Fact]
    public void Ballast_CargoOffTheCentreline_FailsOnceBothCentrelineTanksAreFull()
    {
        // The forward box 3 m to port heels the ship atan(1025·3 / 4100 / 5) = 8.5°, which the
        // centreline tanks can't right.
        var doc = ShipDocument(forwardCargoX: 70, forwardCargoY: 3);

        var output = Run(new Ballast(), doc, Result.Failure);

        Assert.Contains("did not converge", output);
    }

    [Fact]
    public void Gm_ShipTypeWithoutShipFolder_FailsAndLeavesTheReportUntouched()
    {
        var doc = ShipDocument(forwardCargoX: 70, shipType: "NoSuchShip");

        var output = Run(new Gm(), doc, Result.Failure);

        Assert.Contains("Check the Rhino file search paths!", output);
        Assert.Null(ReportStrings(doc, "Report_Hydrostatics")["gm corr."]);
    }

    private static string Run(Command command, RhinoDoc doc, Result expected)
    {
        var output = new StringWriter();
        RhinoApp.CommandLineOut = output;
        try
        {
            var result = RhinoApp.RunCommand(command, doc, RunMode.Interactive);
            Assert.True(result == expected, $"{result}: {output}");
        }
        finally
        {
            RhinoApp.CommandLineOut = Console.Out;
        }

        return output.ToString();
    }

    private RhinoDoc ShipDocument(double forwardCargoX, double forwardCargoY = 0, string shipType = "SampleShip",
        double aftCargoWeight = 1025, double forwardCargoWeight = 1025)
    {
        var doc = _fixture.NewDocument();
        doc.Strings.SetString("Ship_Type", shipType);
        doc.Strings.SetString("Ship_MinPoint", "0,-10000,0");
        doc.Strings.SetString("Ship_MaxPoint", "100000,10000,30000");
        doc.Strings.SetString("Ship_DeckHeights", "0,8000");
        if (aftCargoWeight > 0)
            AddCargo(doc, "A", 30, 0, aftCargoWeight);
        AddCargo(doc, "B", forwardCargoX, forwardCargoY, forwardCargoWeight);

        AddReportPage(doc);
        return doc;
    }

    /// <summary>
    /// The GM report page with the Report_Hydrostatics and Report_Compartments blocks: the chart's
    /// origin at (10,10), 70° at x 150, 2 m at y 110.
    /// </summary>
    internal static void AddReportPage(RhinoDoc doc)
    {
        var page = doc.Views.AddPageView("Report", 297, 210);
        var pageSpace = new ObjectAttributes { Space = ActiveSpace.PageSpace, ViewportId = page.MainViewport.Id };
        var chart = new (string Name, Point3d At)[]
        {
            ("originChart", new Point3d(10, 10, 0)), ("point70degrees", new Point3d(150, 10, 0)), ("point2m", new Point3d(10, 110, 0)),
        };
        foreach (var name in new[] { "Report_Hydrostatics", "Report_Compartments" })
        {
            var index = doc.InstanceDefinitions.Add(name, string.Empty, Point3d.Origin,
                chart.Select(p => (GeometryBase)new Point(p.At)), chart.Select(p => new ObjectAttributes { Name = p.Name }));
            doc.Objects.AddInstanceObject(index, Transform.Identity, pageSpace);
        }
    }

    /// <summary>A box 10 x 10 x 4 m (1025 t unless told), its centre and CoG at (x, y) metres, 10 m up.</summary>
    private static Guid AddCargo(RhinoDoc doc, string reference, double xMetres, double yMetres, double weight = 1025)
    {
        var box = Brep.CreateFromBox(new Box(new BoundingBox(-5000, -5000, -2000, 5000, 5000, 2000)))!;
        var index = doc.InstanceDefinitions.Add("Cargo" + reference, string.Empty, Point3d.Origin, new GeometryBase[] { box }, null);
        var attributes = new ObjectAttributes();
        attributes.SetUserString("POL", "Rotterdam");
        attributes.SetUserString("POD", "Houston");
        attributes.SetUserString("Ref", reference);
        attributes.SetUserString("Weight", weight.ToString(CultureInfo.InvariantCulture));
        attributes.SetUserString("Cog", "0,0,0");
        return doc.Objects.AddInstanceObject(index, Transform.Translation(xMetres * 1000, yMetres * 1000, 10000), attributes);
    }

    private static System.Collections.Specialized.NameValueCollection ReportStrings(RhinoDoc doc, string block) =>
        doc.InstanceDefinitions.Find(block)!.GetReferences(0).Single().Attributes.GetUserStrings();
}
