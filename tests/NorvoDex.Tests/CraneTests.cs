using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using NorvoDex.Core.Config;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Plugin.UI.ViewModels;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// The crane module's jobs through the services as the plug-in's container joins them, on a
/// stand-in document of the sample ship (SampleShip) with cranes 1 and 2 of its CraneConfig.
/// </summary>
[Collection("Plugin")]
public class CraneTests
{
    private readonly PluginFixture _fixture;

    public CraneTests(PluginFixture fixture) => _fixture = fixture;

    private T Get<T>() where T : notnull => _fixture.Services.GetRequiredService<T>();

    /// <summary>
    /// A crane as CranePartResolver finds it: three top-level block instances with the user text
    /// Id and ComponentType (LowerBody, UpperBody, Jib). The jib block runs along its local X from
    /// the luffing hinge; the upper body's "LuffingAnchor" and both bodies' "SwingAnchor" are named
    /// objects inside their definitions, placed where CraneValidationService looks for them.
    /// </summary>
    internal static void AddCrane(RhinoDoc doc, int id, Point3d swingBase, double swingDeg, double luffingDeg)
    {
        int Define(string name, params (BoundingBox Box, string Name)[] parts) =>
            doc.InstanceDefinitions.Add(name, string.Empty, Point3d.Origin,
                parts.Select(p => (GeometryBase)Brep.CreateFromBox(new Box(p.Box))!),
                parts.Select(p => new ObjectAttributes { Name = p.Name }));

        var lower = Define($"Crane{id}Lower",
            (new BoundingBox(-1500, -1500, -3000, 1500, 1500, 0), ""),
            (new BoundingBox(-100, -100, -100, 100, 100, 100), "SwingAnchor"));
        var upper = Define($"Crane{id}Upper",
            (new BoundingBox(-1500, -1500, 0, 2500, 1500, 3000), ""),
            (new BoundingBox(-100, -100, 0, 100, 100, 200), "SwingAnchor"),
            (new BoundingBox(1900, -100, -100, 2100, 100, 100), "LuffingAnchor"));
        var jib = Define($"Crane{id}Jib", (new BoundingBox(0, -500, -500, 30000, 500, 500), ""));

        var swing = Transform.Translation(swingBase - Point3d.Origin)
                    * Transform.Rotation(RhinoMath.ToRadians(swingDeg), Vector3d.ZAxis, Point3d.Origin);
        var luff = Transform.Rotation(RhinoMath.ToRadians(-luffingDeg), Vector3d.YAxis, Point3d.Origin);
        foreach (var (index, type, xform) in new[]
                 {
                     (lower, "LowerBody", swing),
                     (upper, "UpperBody", swing),
                     (jib, "Jib", swing * Transform.Translation(2000, 0, 0) * luff)
                 })
        {
            var attributes = new ObjectAttributes();
            attributes.SetUserString("Id", id.ToString(CultureInfo.InvariantCulture));
            attributes.SetUserString("ComponentType", type);
            doc.Objects.AddInstanceObject(index, xform, attributes);
        }
    }

    /// <summary>
    /// The sample ship with both cranes (crane 1 aft at x 35 m, crane 2 forward at x 65 m, both
    /// at y 7 m, z 20 m) and a 10 x 4 x 3 m standard cargo of 40 t midway between them on a deck at
    /// z 10 m, its centre of gravity (text Cog, metres) at the middle of the box.
    /// </summary>
    private static (RhinoDoc Doc, Guid CargoId) NewShipWithCargo(PluginFixture fixture)
    {
        var doc = fixture.NewDocument();
        doc.Strings.SetString("Ship_Type", "SampleShip");
        AddCrane(doc, 1, new Point3d(35000, 7000, 20000), 0, 60);
        AddCrane(doc, 2, new Point3d(65000, 7000, 20000), 180, 60);

        var cargoDef = doc.InstanceDefinitions.Add("Cargo10x4x3", string.Empty, Point3d.Origin,
            new GeometryBase[] { Brep.CreateFromBox(new Box(new BoundingBox(0, 0, 0, 10000, 4000, 3000)))! },
            null);
        var attributes = new ObjectAttributes();
        foreach (var (key, value) in new[]
                 {
                     ("Items", "Module"), ("POL", "Rotterdam"), ("POD", "Houston"), ("Ref", "R1"),
                     ("CargoType", "Standard"), ("Weight", "40"),
                     ("Length", "10"), ("Width", "4"), ("Height", "3"), ("Cog", "5,2,1.5")
                 })
            attributes.SetUserString(key, value);
        var cargoId = doc.Objects.AddInstanceObject(cargoDef, Transform.Translation(45000, 5000, 10000), attributes);
        return (doc, cargoId);
    }

    /// <summary>HookLoadKn of the hooks the rigging placed, by crane id.</summary>
    private static Dictionary<int, double> HookLoads(RhinoDoc doc) =>
        doc.Objects
            .Where(o => o.Attributes.GetUserString("RiggingPartType") == "CraneHook")
            .ToDictionary(
                o => int.Parse(o.Attributes.GetUserString("RiggingCraneId")!, CultureInfo.InvariantCulture),
                o => double.Parse(o.Attributes.GetUserString("HookLoadKn")!, CultureInfo.InvariantCulture));

    /// <summary>
    /// One crane, slings only: the workflow moves crane 1 over the cargo's centre of gravity, hangs
    /// the hook there and tags it with the sling forces' hook reaction, which carries the whole
    /// 40 t (10 kN a tonne). Delete rigging then takes it all away again.
    /// </summary>
    [Fact]
    public void SingleCraneRiggingCarriesTheCargoWeight()
    {
        var (doc, cargoId) = NewShipWithCargo(_fixture);
        // A crane block whose component type was left blank is passed over.
        var unclassified = new ObjectAttributes();
        unclassified.SetUserString("Id", "3");
        unclassified.SetUserString("ComponentType", " ");
        doc.Objects.AddInstanceObject(doc.InstanceDefinitions.Find("Crane1Jib")!.Index, Transform.Identity, unclassified);
        var builder = Get<ICraneRiggingBuilderService>();
        var input = new RiggingInput { RiggingType = RiggingType.SlingsOnly, SlingLengthToCargoMm = 8000, SlingLengthToleranceMm = 500 };

        var (success, message) = builder.CreateRigging(doc, cargoId, new[] { 1 }, input);

        Assert.True(success, message);
        Assert.Equal(400, Assert.Single(HookLoads(doc), h => h.Key == 1).Value, 1);
        var crane = Get<ICraneInfoService>().FindCraneById(doc, 1)!;
        Assert.Equal(50000, crane.CurrentSheavePoint.X, 0);
        Assert.Equal(7000, crane.CurrentSheavePoint.Y, 0);
        Assert.True(builder.ClearRigging(doc).success);
        Assert.False(Get<ICraneRiggingService>().HasRigging(doc, cargoId));
    }

    /// <summary>
    /// Two cranes in tandem with one 2.5 t spreader: each hook takes half of cargo and spreader,
    /// (40 + 2.5) / 2 t.
    /// </summary>
    [Fact]
    public void DualCraneRiggingSharesTheCargoWeight()
    {
        var (doc, cargoId) = NewShipWithCargo(_fixture);
        var input = new RiggingInput
        {
            RiggingType = RiggingType.OneSpreader,
            TopSpreader = SpreaderOptionsConfigProvider.Get().Single(),
            SlingLengthToCargoMm = 8000,
            SlingLengthSpreaderToHookMm = 6000,
            SlingLengthToleranceMm = 500
        };

        var (success, message) = Get<ICraneRiggingBuilderService>().CreateRigging(doc, cargoId, new[] { 1, 2 }, input);

        Assert.True(success, message);
        var loads = HookLoads(doc);
        Assert.Equal(212.5, loads[1], 1);
        Assert.Equal(212.5, loads[2], 1);
    }

    /// <summary>
    /// With the 40 t cargo rigged on crane 1, a swing of 10° moves the crane and its rig (the hook
    /// follows the sheave). Then, in crane mode, a drag on the jib out to 40 m from the crane
    /// luffs it down to its lowest angle (the load at 31.5 m), past the load chart's last radius: the overload is shown
    /// (StateChanged carries it, as the crane page's status) and the move is made.
    /// </summary>
    [Fact]
    public void CraneMoveBeyondTheLoadChartIsShownAndMade()
    {
        var (doc, cargoId) = NewShipWithCargo(_fixture);
        var input = new RiggingInput { RiggingType = RiggingType.SlingsOnly, SlingLengthToCargoMm = 8000, SlingLengthToleranceMm = 500 };
        Assert.True(Get<ICraneRiggingBuilderService>().CreateRigging(doc, cargoId, new[] { 1 }, input).success);
        var operations = Get<ICraneOperationService>();
        var cranes = Get<ICraneInfoService>();

        Assert.True(operations.Apply(doc, new CraneMoveRequest { CraneId = 1, SwingDeltaDeg = 10 }).success);
        var swung = cranes.FindCraneById(doc, 1)!;
        var hook = doc.Objects.Single(o => o.Attributes.GetUserString("RiggingPartType") == "CraneHook");
        Assert.Equal(10, swung.CurrentSwingDeg, 3);
        Assert.Equal(swung.CurrentSheavePoint.Y, hook.Geometry.GetBoundingBox(true).Center.Y, 0);

        var craneMode = Get<ICraneViewportInteractionService>();
        var overloads = new List<CraneOverload>();
        craneMode.StateChanged += (_, e) => { if (e.ActiveCraneOverload is { } o) overloads.Add(o); };
        Assert.True(craneMode.Enable(doc, 1).Success);
        var top = doc.Views.Find("Top", true)!;
        System.Drawing.Point Pixel(Point3d p)
        {
            var pixel = top.ActiveViewport.WorldToClient(p);
            return new System.Drawing.Point((int)Math.Round(pixel.X), (int)Math.Round(pixel.Y));
        }
        var pivot = swung.SwingBasePoint;
        global::Rhino.UI.MouseCallback.RaiseMouseDown(top, Pixel(swung.CurrentSheavePoint), global::Rhino.UI.MouseButton.Left);
        var outward = new Vector3d(swung.CurrentSheavePoint.X - pivot.X, swung.CurrentSheavePoint.Y - pivot.Y, 0);
        outward.Unitize();
        var far = pivot + outward * 40000;
        global::Rhino.UI.MouseCallback.RaiseMouseMove(top, Pixel(far));
        global::Rhino.UI.MouseCallback.RaiseMouseUp(top, Pixel(far), global::Rhino.UI.MouseButton.Left);
        craneMode.Disable();

        Assert.NotEmpty(overloads);
        Assert.Contains("OVERLOAD", overloads.Last().Describe());
        Assert.Equal(swung.MinLuffingDeg, cranes.FindCraneById(doc, 1)!.CurrentLuffingDeg, 3);
    }

    /// <summary>
    /// The lifting point editor as the rigging panel opens it: a moved point and a shackle are saved
    /// (the cargo block's LiftingPoints text) and a new editor reads them back.
    /// </summary>
    [Fact]
    public void LiftingPointsAreSavedAndReadBack()
    {
        var (doc, cargoId) = NewShipWithCargo(_fixture);
        Assert.True(Get<ICargoService>().IsValidCargo(doc, cargoId, out _, out var cargo));
        CargoLiftingPointViewModel Editor() =>
            new(Get<ICargoLiftingPointService>(), Get<IUserNotificationService>(), doc, cargo);
        var editor = Editor();
        Assert.Equal(new[] { 500.0, 500, 9500, 9500 }, editor.Points.Select(p => p.X));
        var saved = false;
        editor.RequestClose += ok => saved = ok;

        editor.SelectedPoint = editor.Points[0];
        editor.UpdateSelectedPoint(1000, 0, 3000);
        editor.SelectedShackle = editor.ShackleOptions.Single(o => o.Key == "Shackle35t");
        editor.SaveCommand.Execute(null);

        Assert.True(saved);
        var reread = Editor();
        Assert.Equal(new[] { 1000.0, 500, 9500, 9500 }, reread.Points.Select(p => p.X));
        Assert.Equal("Shackle35t", reread.SelectedShackle.Key);
    }
}
