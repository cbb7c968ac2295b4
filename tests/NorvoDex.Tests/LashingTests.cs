using System.Drawing;
using Microsoft.Extensions.DependencyInjection;
using NorvoDex.Core.Config;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Plugin.Commands.Lashing;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.UI.ViewModels;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// Lashing design and lashing report through br_LashingDesign, the services and
/// the report view model as the plug-in's container joins them, on a stand-in document holding a
/// standard cargo and a tower section.
/// </summary>
[Collection("Plugin")]
public class LashingTests
{
    private readonly PluginFixture _fixture;

    public LashingTests(PluginFixture fixture) => _fixture = fixture;

    private T Get<T>() where T : notnull => _fixture.Services.GetRequiredService<T>();

    [Fact]
    public void StandardCargo_ApplyHebStopperLashing_AddsThenReplacesThenNoneRemoves()
    {
        var doc = NewShipDocument();
        var cargoId = AddStandardCargo(doc);
        var service = Get<IStandardLashingService>();
        var heb = HebOptionsConfigProvider.Get().First(option => !option.IsNone);
        var stopper = StopperOptionsConfigProvider.Get().First(option => !option.IsNone);

        var ids = Ok(service.UpsertHebs(doc, [cargoId], heb, StandardCargoHebDirection.Longitudinal, 2));
        Assert.Contains("_withlashing", Definition(doc, ids).Name);
        // Two HEBs a side (aft and fore) under the cargo, which is lifted onto them: their bottoms
        // sit where the cargo stood.
        Assert.Equal(4, Count(doc, ids, "InsertHebStep"));
        Assert.Equal(1000, doc.Objects.FindId(ids[0])!.GetWorldBoundingBox(false).Min.Z, 6);
        ids = Ok(service.UpsertHebs(doc, ids, heb, StandardCargoHebDirection.Longitudinal, 2));
        Assert.Equal(4, Count(doc, ids, "InsertHebStep"));

        ids = Ok(service.UpsertStoppers(doc, ids, stopper, StandardCargoStopperDirection.Longitudinal, 2));
        Assert.Equal(4, Count(doc, ids, "InsertStopperStep"));
        ids = Ok(service.UpsertStoppers(doc, ids, stopper, StandardCargoStopperDirection.Longitudinal, 2));
        Assert.Equal(4, Count(doc, ids, "InsertStopperStep"));

        ids = Ok(service.UpsertLashings(doc, ids, StandardCargoLashingPattern.Pattern1, StandardCargoLashingDirection.PortsideStarboard, 2));
        Assert.Equal(4, Count(doc, ids, "CreateLashingStep"));
        ids = Ok(service.UpsertLashings(doc, ids, StandardCargoLashingPattern.Pattern1, StandardCargoLashingDirection.PortsideStarboard, 2));
        Assert.Equal(4, Count(doc, ids, "CreateLashingStep"));
        Assert.Single(doc.Objects.OfType<InstanceObject>(), o => o.Attributes.GetUserString("CargoType") == "Standard");

        // Choosing None sets the quantity to 0, which the view model sends as a clear.
        var none = HebOptionsConfigProvider.Get().First(option => option.IsNone);
        ids = Ok(service.UpsertHebs(doc, ids, none, StandardCargoHebDirection.Longitudinal, 0));
        Assert.Equal(0, Count(doc, ids, "InsertHebStep"));
        Assert.Equal(4, Count(doc, ids, "CreateLashingStep"));
    }

    [Fact]
    public void StandardCargo_DesignViewModelApplyLashing_DrawsThePatternsLinesThenReplacesThem()
    {
        var doc = NewShipDocument();
        // As br_LashingDesign makes it for a standard cargo, on the container's service.
        var design = new StandardCargoLashingDesignViewModel(doc, [AddStandardCargo(doc)], Get<IStandardLashingService>());
        design.SelectedLashingNumber = 2;

        // Pattern 2 crosses two lines per lashing on each side; Pattern 1 draws one.
        design.SelectedPatternLashing = design.PatternLashingOptions.Single(item => item.PatternKind == StandardCargoLashingPattern.Pattern2);
        design.ApplyCommand.Execute(null);
        Assert.Equal(8, Count(doc, [StandardCargoId(doc)], "CreateLashingStep"));
        design.SelectedPatternLashing = design.PatternLashingOptions.Single(item => item.PatternKind == StandardCargoLashingPattern.Pattern1);
        design.ApplyCommand.Execute(null);
        Assert.Equal(4, Count(doc, [StandardCargoId(doc)], "CreateLashingStep"));
    }

    [Fact]
    public void TowerSection_ApplyPointsHebStopperChains_AddsThenReplaces()
    {
        var doc = NewShipDocument();
        var towerId = AddTowerSection(doc);
        // On a saved file opened again, where the OD circles are read back from the file.
        doc = _fixture.SaveAndOpen(doc);
        var service = Get<ITowerLashingService>();
        var heb = HebOptionsConfigProvider.Get().First(option => !option.IsNone);
        var stopper = StopperOptionsConfigProvider.Get().First(option => !option.IsNone);

        // Run twice: the second run replaces what the first added.
        var ids = (IReadOnlyList<Guid>)[towerId];
        for (var run = 0; run < 2; run++)
        {
            ids = Ok(service.UpsertLashingPoints(doc, ids, 2));
            ids = Ok(service.UpsertHebs(doc, ids, heb, 2));
            ids = Ok(service.UpsertStoppers(doc, ids, stopper, 3));
            ids = Ok(service.UpsertChains(doc, ids, 2, 2));
        }

        // A lug on each side of both end faces; HEBs and stoppers under both frames; the chains
        // run from the lugs' chain points (TowerLashingPoints.3dm) down to the deck rings.
        Assert.Equal(4, Count(doc, ids, "CreateLashingPointsStep"));
        Assert.Equal(4, Count(doc, ids, "InsertHebStep"));
        Assert.Equal(6, Count(doc, ids, "InsertStopperStep"));
        Assert.Equal(8, Count(doc, ids, "InsertChainsStep"));
    }

    [Fact]
    public void LashingDesign_CargoOfTheWrongType_IsRefused()
    {
        var doc = NewShipDocument();
        var cargoId = AddStandardCargo(doc);
        var towerId = AddTowerSection(doc);
        var heb = HebOptionsConfigProvider.Get().First(option => !option.IsNone);

        // br_LashingDesign opens one design window for one cargo type: a mixed pick opens none.
        RhinoApp.CommandLineIn = new StringReader($"{cargoId} {towerId}\n");
        Assert.Equal(Result.Nothing, RhinoApp.RunCommand(new LashingDesign(), doc, RunMode.Interactive));

        Assert.False(Get<IStandardLashingService>().UpsertHebs(doc, [towerId], heb, StandardCargoHebDirection.Longitudinal, 2).Success);
        Assert.False(Get<ITowerLashingService>().UpsertLashingPoints(doc, [cargoId], 2).Success);
        Assert.DoesNotContain(doc.InstanceDefinitions.SelectMany(definition => definition.GetObjects()),
            o => o.Attributes.GetUserString("ObjectSourceKey") is "InsertHebStep" or "CreateLashingPointsStep");
    }

    [Fact]
    public void LashingReport_LashedCargo_RecalculatesSavesVersionsAndWritesItsLayout()
    {
        var doc = NewShipDocument();
        var cargoId = Assert.Single(Ok(Get<IStandardLashingService>().UpsertLashings(doc, [AddStandardCargo(doc)],
            StandardCargoLashingPattern.Pattern1, StandardCargoLashingDirection.PortsideStarboard, 1)));
        // The report reads the cargo's inputs, and its two lashing lines as its lashing rows.
        Assert.Equal(50, Get<ICargoService>().GetCargoInputForLashing(doc, cargoId).CargoMass);
        Assert.Equal(2, Get<ILashingCargoInfoService>().GetLashingInputs(doc.Objects.FindId(cargoId)!).Count);

        var report = OpenReport(doc, cargoId);
        report.Lpp.Input = "120";
        report.SaveAsNewVersionCommand.Execute(null);
        var saved = report.Snapshot.TransverseForce;
        report.Lpp.Input = "150";
        Assert.NotEqual(saved, report.Snapshot.TransverseForce);
        report.OverwriteCurrentVersionCommand.Execute(null);

        // The layout page comes from Common/LashingTemplate.3dm and takes the current input.
        report.CreateLayoutCommand.Execute(null);
        report.SaveCurrentInputToLayoutCommand.Execute(null);
        report.RefreshViewsCommand.Execute(null);
        var page = Assert.Single(doc.Views.GetPageViews());
        Assert.StartsWith("Lashing_Box6m_", page.PageName);
        Assert.NotEmpty(page.GetDetailViews());
        Assert.Equal("150", page.MainViewport.GetUserString("Input.Vessel.Lpp"));

        // A report opened afresh reloads the stored version from the cargo and applies it.
        var reopened = OpenReport(doc, cargoId);
        Assert.Equal("100", reopened.Lpp.Input);
        // On the shipped defaults the report gives the figure worked by hand in CoreRulesTests.
        Assert.Equal(311.731, reopened.Snapshot.TransverseForce, 3);
        reopened.SelectedVersion = Assert.Single(reopened.Versions);
        Assert.Equal("150", reopened.Lpp.Input);
        Assert.Equal(report.Snapshot.TransverseForce, reopened.Snapshot.TransverseForce, 9);
        reopened.DeleteVersionCommand.Execute(null);
        Assert.Empty(Get<ILashingInputVersionService>().LoadVersions(doc, cargoId));
    }

    [Fact]
    public void LashingReport_CargoWithNoLashing_IsRefused()
    {
        var doc = NewShipDocument();
        var cargoId = AddStandardCargo(doc);

        RhinoApp.CommandLineIn = new StringReader($"{cargoId}\n");
        Assert.Equal(Result.Failure, Get<ICargoLashingLayoutService>().SelectValidLashedCargo(doc, out var cargo));
        Assert.Null(cargo);
    }

    /// <summary>The report view model as the panel's scope makes it, with the cargo picked.</summary>
    private LashingReportViewModel OpenReport(RhinoDoc doc, Guid cargoId)
    {
        var scope = _fixture.Services.CreateScope().ServiceProvider;
        scope.GetRequiredService<DocumentContext>().Doc = doc;
        var report = scope.GetRequiredService<LashingReportViewModel>();
        RhinoApp.CommandLineIn = new StringReader($"{cargoId}\n");
        report.SelectCargoCommand.Execute(null);
        Assert.Equal(cargoId, report.SelectedCargo?.Id);
        return report;
    }

    private static IReadOnlyList<Guid> Ok(LashingWorkflowExecutionResult result)
    {
        Assert.True(result.Success, result.Message);
        return result.TargetCargoIds;
    }

    private static InstanceDefinition Definition(RhinoDoc doc, IReadOnlyList<Guid> ids) =>
        ((InstanceObject)doc.Objects.FindId(Assert.Single(ids))!).InstanceDefinition;

    private static int Count(RhinoDoc doc, IReadOnlyList<Guid> ids, string sourceKey) =>
        Definition(doc, ids).GetObjects().Count(o => o.Attributes.GetUserString("ObjectSourceKey") == sourceKey);

    /// <summary>A document with the cargo lashing layers the ship model holds.</summary>
    private RhinoDoc NewShipDocument()
    {
        var doc = _fixture.NewDocument();
        var parent = doc.Layers[doc.Layers.Add("Cargo", Color.Black)].Id;
        parent = doc.Layers[doc.Layers.Add(new Layer { Name = "Lashing", ParentLayerId = parent })].Id;
        doc.Layers.Add(new Layer { Name = "Line", ParentLayerId = parent });
        return doc;
    }

    /// <summary>A 6 m x 2 m x 1.5 m box cargo.</summary>
    private static Guid AddStandardCargo(RhinoDoc doc) =>
        AddCargo(doc, "Box6m", CargoType.Standard, (Box(0, -1000, 0, 6000, 1000, 1500), "MainCargoGeometry"));

    private static Guid StandardCargoId(RhinoDoc doc) =>
        Assert.Single(doc.Objects.OfType<InstanceObject>(), o => o.Attributes.GetUserString("CargoType") == "Standard").Id;

    /// <summary>A 10 m tower section (OD 4 m) on two transport frames, lying along X.</summary>
    private static Guid AddTowerSection(RhinoDoc doc) =>
        AddCargo(doc, "Tower10m", CargoType.TowerSection,
            (Box(0, -2000, 200, 10000, 2000, 4200), "MainCargoGeometry"),
            (Box(0, -2000, 0, 500, 2000, 200), "FrameAft"),
            (Box(9500, -2000, 0, 10000, 2000, 200), "FrameFwd"),
            (new Circle(new Plane(new Point3d(0, 0, 2200), Vector3d.YAxis, Vector3d.ZAxis), 2000).ToNurbsCurve(), "AftOD"),
            (new Circle(new Plane(new Point3d(10000, 0, 2200), Vector3d.YAxis, Vector3d.ZAxis), 2000).ToNurbsCurve(), "FwdOD"));

    private static GeometryBase Box(double x0, double y0, double z0, double x1, double y1, double z1) =>
        Brep.CreateFromBox(new Box(new BoundingBox(x0, y0, z0, x1, y1, z1)))!;

    private static Guid AddCargo(RhinoDoc doc, string name, CargoType type, params (GeometryBase Geometry, string Name)[] parts)
    {
        var index = doc.InstanceDefinitions.Add(name, name, Point3d.Origin,
            parts.Select(part => part.Geometry), parts.Select(part => new ObjectAttributes { Name = part.Name }));
        var attributes = new ObjectAttributes();
        foreach (var (key, value) in new[] { ("CargoType", type.ToString()), ("Items", name), ("POL", "Rotterdam"), ("POD", "Busan"), ("Ref", "R1"), ("Weight", "50") })
            attributes.SetUserString(key, value);
        return doc.Objects.AddInstanceObject(index, Transform.Translation(20000, 0, 1000), attributes);
    }
}
