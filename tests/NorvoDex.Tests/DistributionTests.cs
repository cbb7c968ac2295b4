/*
 * Each test gets a fresh document from the constructor, with the deck and ship-bound strings set
 * and one cargo definition added. Each test places boxes through AddCargo and answers the
 * command's prompts through Run, which queues the answers as command-line input. It then checks
 * where the boxes ended up by their bounding-box minimum, rounded so exact point comparisons hold.
 * The auto-gravity and clipping-plane tests also drive idle events or mouse clicks, and switch
 * their toggle off again within the same test.
 */
using NorvoDex.Plugin.Commands;
using NorvoDex.Plugin.Commands.Distribution;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// The distribution commands run as Rhino runs them, on a stand-in document holding 1000 mm cargo
/// boxes (POL/POD/Ref user text), decks at 0, 5000 and 10000 and a ship box from -50 m to 50 m.
/// </summary>
[Collection("Plugin")]
public class DistributionTests
{
    /// <summary>
    /// xUnit builds a new class instance per test, so no block or document string carries over from
    /// one test to the next.
    /// </summary>
    private readonly RhinoDoc _doc;

    public DistributionTests(PluginFixture fixture)
    {
        _doc = fixture.NewDocument();
        _doc.Strings.SetString("Ship_DeckHeights", "0,5000,10000");
        _doc.Strings.SetString("Ship_MinPoint", "-50000,-50000,-50000");
        _doc.Strings.SetString("Ship_MaxPoint", "50000,50000,50000");
        // The only definition in this new document, which is why AddCargo can refer to it by index
        // 0.
        _doc.InstanceDefinitions.Add("Cargo", "", Point3d.Origin,
            new[] { Brep.CreateFromBox(new Box(new BoundingBox(0, 0, 0, 1000, 1000, 1000)))! }, null);
    }

    private Guid AddCargo(double x, double y, double z)
    {
        var attributes = new ObjectAttributes();
        attributes.SetUserString("POL", "Rotterdam");
        attributes.SetUserString("POD", "Houston");
        // The coordinates are concatenated into the reference, e.g. (3000, 2000, 0) gives
        // "C300020000", so boxes at different places get different Ref texts.
        attributes.SetUserString("Ref", "C" + x + y + z);
        return _doc.Objects.AddInstanceObject(0, Transform.Translation(x, y, z), attributes);
    }

    private Point3d Min(Guid id)
    {
        var min = _doc.Objects.FindId(id)!.GetBoundingBox(true).Min;
        // Rounding to six decimals removes floating-point residue from rotations and mirrors, so
        // Assert.Equal can compare whole points exactly.
        return new Point3d(Math.Round(min.X, 6), Math.Round(min.Y, 6), Math.Round(min.Z, 6));
    }

    private Result Run(Command command, params string[] answers)
    {
        // One answer per line, with a closing newline so the last answer is terminated too; an
        // empty answer becomes a bare newline.
        RhinoApp.CommandLineIn = new StringReader(string.Join("\n", answers) + "\n");
        return RhinoApp.RunCommand(command, _doc, RunMode.Interactive);
    }

    [Fact]
    public void CargoUp_MovesPickedBlockToNextDeck()
    {
        var cargo = AddCargo(0, 0, 0);
        // The id string answers the pick prompt; the box at deck 0 moves to the next deck, 5000.
        Assert.Equal(Result.Success, Run(new CargoUp(), cargo.ToString()));
        Assert.Equal(5000, Min(cargo).Z);
    }

    [Fact]
    public void CargoDown_MovesPreselectedBlockToDeckBelow()
    {
        var cargo = AddCargo(0, 0, 10000);
        _doc.Objects.FindId(cargo)!.Select(true);
        // No answers are queued, so the command has to take the preselected block; from deck 10000
        // it goes down to 5000.
        Assert.Equal(Result.Success, Run(new CargoDown()));
        Assert.Equal(5000, Min(cargo).Z);
    }

    [Theory]
    [InlineData("")]
    [InlineData("cancel")]
    public void CargoUp_EmptyOrCancelledPick_ChangesNothing(string answer)
    {
        var cargo = AddCargo(0, 0, 0);
        Assert.NotEqual(Result.Success, Run(new CargoUp(), answer));
        Assert.Equal(new Point3d(0, 0, 0), Min(cargo));
    }

    [Fact]
    public void DistributionStack_PilesBlocksOnTheFirst()
    {
        var first = AddCargo(0, 0, 0);
        var second = AddCargo(3000, 2000, 0);
        // Both ids go on one line, separated by a space; the second box lands on top of the first,
        // whose height is 1000.
        Assert.Equal(Result.Success, Run(new DistributionStack(), first + " " + second));
        Assert.Equal(new Point3d(0, 0, 1000), Min(second));
        Assert.Equal(new Point3d(0, 0, 0), Min(first));
    }

    [Fact]
    public void MirrorOnXAxis_SwapsBlocksAcrossGroupCentreInY()
    {
        var a = AddCargo(0, 0, 0);
        var b = AddCargo(500, 3000, 0);
        // A selected block that carries no cargo keys doesn't stand for the pick: the command asks.
        _doc.Objects.FindId(_doc.Objects.AddInstanceObject(0, Transform.Translation(9000, 0, 0), new ObjectAttributes()))!.Select(true);
        // The 1000 mm boxes span y 0 to 4000 together, centre 2000; mirroring takes a's 0–1000
        // span to 3000–4000 and b's 3000–4000 to 0–1000, and x stays as it was.
        Assert.Equal(Result.Success, Run(new MirrorOnXAxis(), a + " " + b));
        Assert.Equal(new Point3d(0, 3000, 0), Min(a));
        Assert.Equal(new Point3d(500, 0, 0), Min(b));
    }

    [Fact]
    public void MirrorOnYAxis_SwapsBlocksAcrossGroupCentreInX()
    {
        var a = AddCargo(0, 0, 0);
        var b = AddCargo(3000, 500, 0);
        // The same swap in x: the pair spans x 0 to 4000, so a's minimum goes to 3000 and b's to
        // 0, and y is kept.
        Assert.Equal(Result.Success, Run(new MirrorOnYAxis(), a + " " + b));
        Assert.Equal(new Point3d(3000, 0, 0), Min(a));
        Assert.Equal(new Point3d(0, 500, 0), Min(b));
    }

    [Fact]
    public void Rotate90_TurnsSelectionAboutItsBoxCentre()
    {
        var a = AddCargo(0, 0, 0);
        var b = AddCargo(1000, 0, 0);
        Assert.Equal(Result.Success, Run(new Rotate90(), a + " " + b));
        // The 2000 x 1000 pair centred at (1000, 500) turns clockwise to 1000 x 2000.
        Assert.Equal(new Point3d(500, 500, 0), Min(a));
        Assert.Equal(new Point3d(500, -500, 0), Min(b));
    }

    [Fact]
    public void MoveNextUnload_PlacesUnloadedCargoAndLetsItDownOntoTheDeck()
    {
        AddCargo(0, 0, 0);
        var outside = AddCargo(60000, 0, 0);
        // The box at x 60000 lies beyond the ship bound of 50000; it is the one placed at the
        // picked point and ends at z 0.1 instead of the picked 4000.
        Assert.Equal(Result.Success, Run(new MoveNextUnload(), "2000,3000,4000"));
        Assert.Equal(new Point3d(2000, 3000, 0.1), Min(outside));
    }

    [Fact]
    public void ToggleGravity_On_SettlesAMovedCargoOntoTheCargoBelow()
    {
        var below = AddCargo(0, 0, 0);
        var moved = AddCargo(200, 200, 0);
        Assert.Equal(Result.Success, Run(new ToggleAutoGravity()));
        // Lifted 3000; its 200 mm offset still overlaps the box below in plan.
        _doc.Objects.Transform(moved, Transform.Translation(0, 0, 3000), true);
        // The pass runs after the debounce, on the next idle.
        for (var i = 0; i < 40 && Min(moved).Z >= 3000; i++)
        {
            Thread.Sleep(50);
            RhinoApp.RaiseIdle();
        }
        // The top of the box below (1000) plus the same 0.1 gap that MoveNextUnload leaves.
        Assert.Equal(1000.1, Min(moved).Z);
        Assert.Equal(Result.Success, Run(new ToggleAutoGravity()));
        // The settling pass left the lower box where it was.
        Assert.Equal(new Point3d(0, 0, 0), Min(below));
    }

    [Fact]
    public void ToggleClippingPlane_On_FrontClickClipsAndSetsConstructionPlanes()
    {
        var outside = AddCargo(60000, 0, 0);
        // Both prompts are answered ON.
        Assert.Equal(Result.Success, Run(new ToggleAutoClippingPlane(), "State=ON", "State=ON"));
        var front = _doc.Views.Find("Front", true)!;
        // This clicks just above the 5000 deck, so that deck is the one chosen.
        var pixel = front.ActiveViewport.WorldToClient(new Point3d(0, 0, 5200));
        // Pixel coordinates are truncated to whole pixels.
        global::Rhino.UI.MouseCallback.RaiseMouseUp(front, new System.Drawing.Point((int)pixel.X, (int)pixel.Y), global::Rhino.UI.MouseButton.Left);
        Assert.Equal(Result.Success, Run(new ToggleAutoClippingPlane(), "State=OFF"));

        // Exactly one top-view plane and one 3D-view plane, tagged by their CpCrossSession text.
        Assert.Single(_doc.Objects.FindByUserString("CpCrossSession", "TopViewCP", true));
        Assert.Single(_doc.Objects.FindByUserString("CpCrossSession", "_3DViewCP", true));
        Assert.Equal(5000, _doc.Views.Find("Top", true)!.ActiveViewport.GetConstructionPlane().Plane.OriginZ);
        Assert.Equal(5000, Min(outside).Z);
    }
}
