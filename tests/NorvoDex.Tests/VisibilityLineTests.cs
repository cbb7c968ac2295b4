using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using VisibilityLineCommand = NorvoDex.Plugin.Commands.VisibilityLine.VisibilityLine;

namespace NorvoDex.Tests;

/// <summary>
/// br_VisibilityLine on a 100 m ship whose report block holds the drafts AP 5.5 m and FP 4.5 m, so
/// the waterline is z = 5500 - 0.01x (mm). The eye at x 20 m, z 24.3 m looks over a cargo box whose
/// top forward edge runs from y -5 m to y 5 m at x 40 m, z 20.3 m: each sight line drops 0.2 per
/// unit forward and meets the waterline at x 120 m, 25 m across (as in VisibilityLineCalculatorTests).
/// </summary>
[Collection("Plugin")]
public class VisibilityLineTests
{
    private const string TypedEdge = "(40000,5000,20300),(40000,-5000,20300)";

    private readonly PluginFixture _fixture;

    public VisibilityLineTests(PluginFixture fixture) => _fixture = fixture;

    [Fact]
    public void VisibilityLine_TypedObstructionEdge_DrawsHandWorkedLines()
    {
        var doc = ShipDocument();

        Run(doc, TypedEdge, Result.Success);

        // Rays and waterline end one Lpp past the furthest waterline intersection: x 220 m.
        // Ray over (40, 5, 20.3): ten times (20000, 5000, -4000) from the eye.
        AssertLine(doc, "Visibility ray to obstruction point (max Y)", new Point3d(20000, 0, 24300), new Point3d(220000, 50000, -15700));
        AssertLine(doc, "Visibility ray to obstruction point (min Y)", new Point3d(20000, 0, 24300), new Point3d(220000, -50000, -15700));
        AssertLine(doc, "AP-FP waterline", new Point3d(0, 0, 5500), new Point3d(220000, 0, 3300));
        // Eye to (120000, 0, 4300), lengthened by 2 % of Lpp in plan: 1.02 x (100000, 0, -20000).
        AssertLine(doc, "Longitudinal eye line", new Point3d(20000, 0, 24300), new Point3d(122000, 0, 3900));
        var layer = doc.Layers.FindByFullPath("Visibility Line", -1);
        Assert.All(Generated(doc), o => Assert.Equal(layer, o.Attributes.LayerIndex));
    }

    [Fact]
    public void VisibilityLine_SecondRunWithTheProposedEdge_ReplacesTheFirstLines()
    {
        var doc = ShipDocument();
        Run(doc, TypedEdge, Result.Success);
        var first = Generated(doc).Select(o => o.Id).ToList();

        // Enter takes the edge proposed from the cargo: the box's top forward edge, the same points.
        Run(doc, string.Empty, Result.Success);

        var second = Generated(doc);
        Assert.Equal(first.Count, second.Count);
        Assert.DoesNotContain(second, o => first.Contains(o.Id));
        AssertLine(doc, "Visibility ray to obstruction point (max Y)", new Point3d(20000, 0, 24300), new Point3d(220000, 50000, -15700));
    }

    [Fact]
    public void VisibilityLine_MalformedPointText_ReportsAndDrawsNothing()
    {
        var doc = ShipDocument();

        var output = Run(doc, "(40000,5000,20300),(40000,-5000)", Result.Failure);

        Assert.Contains("Invalid obstruction points", output);
        Assert.Empty(Generated(doc));
    }

    private static string Run(RhinoDoc doc, string answer, Result expected)
    {
        var output = new StringWriter();
        RhinoApp.CommandLineOut = output;
        RhinoApp.CommandLineIn = new StringReader(answer + "\n");
        try
        {
            var result = RhinoApp.RunCommand(new VisibilityLineCommand(), doc, RunMode.Interactive);
            Assert.True(result == expected, $"{result}: {output}");
        }
        finally
        {
            RhinoApp.CommandLineOut = Console.Out;
        }

        return output.ToString();
    }

    private RhinoDoc ShipDocument()
    {
        var doc = _fixture.NewDocument();
        doc.Strings.SetString("Ship_Lpp", "100");
        doc.Strings.SetString("Ship_EyePoint", "20000,0,24300");
        doc.Strings.SetString("Ship_MinPoint", "0,-10000,0");
        doc.Strings.SetString("Ship_MaxPoint", "100000,10000,30000");
        doc.Strings.SetString("Ship_DeckHeights", "0,8000");

        // The drafts as the Gm run leaves them on the report block.
        var report = doc.InstanceDefinitions.Add("Report_Hydrostatics", string.Empty, Point3d.Origin,
            new GeometryBase[] { new Point(Point3d.Origin) }, null);
        var reportAttributes = new ObjectAttributes();
        reportAttributes.SetUserString("draft at AP", "5.5");
        reportAttributes.SetUserString("draft at FP", "4.5");
        doc.Objects.AddInstanceObject(report, Transform.Identity, reportAttributes);

        // Cargo box x 30..40 m, y -5..5 m, z 8..20.3 m.
        var box = Brep.CreateFromBox(new Box(new BoundingBox(30000, -5000, 8000, 40000, 5000, 20300)))!;
        var cargo = doc.InstanceDefinitions.Add("Cargo", string.Empty, Point3d.Origin,
            new GeometryBase[] { box }, new[] { new ObjectAttributes { Name = "MainCargoGeometry" } });
        var cargoAttributes = new ObjectAttributes();
        cargoAttributes.SetUserString("POL", "Rotterdam");
        cargoAttributes.SetUserString("POD", "Houston");
        cargoAttributes.SetUserString("Ref", "A");
        doc.Objects.AddInstanceObject(cargo, Transform.Identity, cargoAttributes);
        return doc;
    }

    private static List<RhinoObject> Generated(RhinoDoc doc) =>
        doc.Objects.Where(o => o.Attributes.GetUserString("NorvoDex.VisibilityLine.Generated") == "1").ToList();

    private static void AssertLine(RhinoDoc doc, string name, Point3d from, Point3d to)
    {
        var line = (Curve)Assert.Single(Generated(doc), o => o.Attributes.Name == name).Geometry;
        Assert.True(from.DistanceTo(line.PointAtStart) < 1e-6, $"{name} starts at {line.PointAtStart}");
        Assert.True(to.DistanceTo(line.PointAtEnd) < 1e-6, $"{name} ends at {line.PointAtEnd}");
    }
}
