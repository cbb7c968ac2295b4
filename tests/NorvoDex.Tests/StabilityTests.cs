/*
 * Runs the save-tank-states and check-stability commands end to end against a separate server
 * process, and checks that both fail when nothing listens. Each test builds a new document from
 * the shared fixture, with ship extents, the server port and inserted cover and cargo blocks. The
 * success test starts the server on a free loopback port with its own temp data folder. It runs
 * the save command first, then the stability command, and reads back the plan file from that
 * folder. The finally block restores the console, stops the server and deletes the folder even
 * when an assertion fails.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using NorvoDex.Plugin.Commands.Loco3;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// br_SaveTankStates and br_CheckStability against the Loco3 stand-in server (LocoServer.exe beside the tests, started
/// on a free port with a temp data folder holding the shipped tanks.json), on the sample ship with two covers and two
/// cargo blocks.
/// </summary>
[Collection("Plugin")]
public class StabilityTests
{
    /// <summary>
    /// Shared through the "Plugin" collection; each test takes a new document from it, so runs
    /// don't see each other's objects.
    /// </summary>
    private readonly PluginFixture _fixture;

    public StabilityTests(PluginFixture fixture) => _fixture = fixture;

    [Fact]
    public void SaveTankStatesThenCheckStability_StoresTheServersTanksAndPostsThePlan()
    {
        // A unique name per run keeps runs from sharing tank or plan files; the finally block
        // deletes it.
        var dataFolder = Path.Combine(Path.GetTempPath(), "loco-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataFolder);
        // The server reads its tanks from this copy, so WB1P, WB1S and volume 120.5 come from this
        // file.
        File.Copy(Path.Combine(TestDir, "LocoServer", "tanks.json"), Path.Combine(dataFolder, "tanks.json"));
        var port = FreePort();
        var server = StartServer(port, dataFolder);
        var output = new StringWriter();
        var console = Console.Out;
        try
        {
            var doc = ShipDocument(port);

            // The save command runs first because the tanks later posted with the plan are checked
            // against what it stored.
            Assert.Equal(Result.Success, RhinoApp.RunCommand(new SaveTanksState(), doc, RunMode.Interactive));
            var saved = JArray.Parse(doc.Strings.GetValue("Loco3_Tankstates")!);
            Assert.Equal(new[] { "WB1P", "WB1S" }, saved.Select(t => (string)t["identifier"]!));
            Assert.Equal(120.5, (double)saved[0]["volume"]!);
            Assert.True((bool)saved[1]["fixFsm"]!);

            // Console output is captured only for the stability run; the finally block restores it
            // again if the command throws.
            Console.SetOut(output);
            Assert.Equal(Result.Success, RhinoApp.RunCommand(new CheckStability(), doc, RunMode.Interactive));
            Console.SetOut(console);

            var plan = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "stowage-plan-SampleShip.json")));
            Assert.Equal("SampleShip", (string)plan["shipImo"]!);
            var covers = plan["covers"]!.OrderBy(c => (string)c["id"]!).ToList();
            Assert.Equal(new[] { "H1", "H2" }, covers.Select(c => (string)c["id"]!));
            Assert.Equal("PANEL_LONGITUDINAL", (string)covers[0]["orientation"]!);
            Assert.Equal("BULKHEAD", (string)covers[1]["orientation"]!);
            // H2 is inserted at (40000, 0, 8000) mm, which is (40, 0, 8) m; rounding absorbs
            // floating error from the rotation.
            Assert.Equal(new[] { 40.0, 0, 8 }, new[] { "lcg", "tcg", "vcg" }.Select(k => Math.Round((double)covers[1][k]!, 6)));
            // Box 10 x 10 x 4 m centred at (70, 5, 10) m: size and CoG offset from the box minimum, in metres.
            var tower = plan["cargos"]!.Single(c => (string)c["name"]! == "Tower");
            Assert.Equal(new[] { 500, 70, 5, 10, 10, 10, 4, 5, 5, 2.0 },
                new[] { "mass", "lcg", "tcg", "vcg", "length", "breadth", "height", "cogL", "cogB", "cogH" }.Select(k => Math.Round((double)tower[k]!, 6)));
            Assert.Equal(2, plan["cargos"]!.Count());
            // Tanks are compared field by field in order, so extra properties on either side don't
            // matter.
            Assert.Equal(Tanks(saved), Tanks(plan["tanks"]!));
            Assert.Contains("Bulkhead covers: 1", output.ToString());
            Assert.Contains("Longitudinal covers: 1", output.ToString());
            Assert.Contains("Total cargos: 2", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
            StopServer(server);
            Directory.Delete(dataFolder, true);
        }
    }

    [Fact]
    public void BothCommands_ServerUnreachable_FailAndLeaveTheDocumentAlone()
    {
        // The port was just released and the server is never started, so both commands should fail
        // to connect.
        var doc = ShipDocument(FreePort());
        // A preset value and key count show whether a failing command overwrote the tanks or added
        // a key.
        doc.Strings.SetString("Loco3_Tankstates", "[]");
        var count = doc.Strings.Count;

        Assert.Equal(Result.Failure, RhinoApp.RunCommand(new SaveTanksState(), doc, RunMode.Interactive));
        Assert.Equal(Result.Failure, RhinoApp.RunCommand(new CheckStability(), doc, RunMode.Interactive));

        Assert.Equal("[]", doc.Strings.GetValue("Loco3_Tankstates"));
        Assert.Equal(count, doc.Strings.Count);
    }

    private static IEnumerable<string> Tanks(JToken tanks) =>
        tanks.Select(t => $"{t["identifier"]} {(double)t["volume"]!} {(double)t["density"]!} {(bool)t["fixFsm"]!}");

    private static string TestDir => Path.GetDirectoryName(typeof(StabilityTests).Assembly.Location)!;

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the listener stops before returning, so the port is
        // only likely to stay free.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static Process StartServer(int port, string dataFolder)
    {
        // The exe runs under mono with the port and data folder as arguments; both paths are
        // quoted so spaces survive.
        var process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(TestDir, "LocoServer.exe")}\" {port} \"{dataFolder}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        // Waits up to 10 s for the first output line; a timeout, end of stream or any other text
        // stops the process and throws.
        var ready = process.StandardOutput.ReadLineAsync();
        if (ready.Wait(TimeSpan.FromSeconds(10)) && ready.Result?.StartsWith("LocoServer listening") == true)
            return process;
        StopServer(process);
        throw new InvalidOperationException("LocoServer did not start.");
    }

    private static void StopServer(Process process)
    {
        try
        {
            // The server is first asked to quit through stdin; it is killed only if it is still
            // running after 3 s.
            if (!process.HasExited)
                process.StandardInput.WriteLine("exit");
            if (!process.WaitForExit(3000))
                process.Kill();
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>The sample ship with covers H1 (turned 90° about Z) and H2 (turned 90° about Y, standing up) and the
    /// cargo boxes "Crane base" (1025 t at (30, 0, 10) m) and "Tower" (500 t at (70, 5, 10) m).</summary>
    private RhinoDoc ShipDocument(int locoPort)
    {
        var doc = _fixture.NewDocument();
        doc.Strings.SetString("Ship_Type", "SampleShip");
        // Extents are in millimetres, x 0..100 m and y ±10 m.
        doc.Strings.SetString("Ship_MinPoint", "0,-10000,0");
        doc.Strings.SetString("Ship_MaxPoint", "100000,10000,30000");
        doc.Strings.SetString("Loco3_Port", locoPort.ToString());

        // A 10 × 4 × 0.5 m panel centred on the block origin.
        var panel = Brep.CreateFromBox(new Box(new BoundingBox(-5000, -2000, -250, 5000, 2000, 250)))!;
        var cover = doc.InstanceDefinitions.Add("Cover", string.Empty, Point3d.Origin, new GeometryBase[] { panel }, null);
        // Rhino applies the right-hand transform first, so the panel turns about its own centre
        // and is then moved to (20, 0, 8) m.
        AddBlock(doc, cover, Transform.Translation(20000, 0, 8000) * Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin),
            ("Id", "H1"), ("Capacity", "20"));
        AddBlock(doc, cover, Transform.Translation(40000, 0, 8000) * Transform.Rotation(Math.PI / 2, Vector3d.YAxis, Point3d.Origin),
            ("Id", "H2"), ("Capacity", "20"));

        // A 10 × 10 × 4 m box centred on the origin, so each insertion point is the cargo's
        // centre.
        var box = Brep.CreateFromBox(new Box(new BoundingBox(-5000, -5000, -2000, 5000, 5000, 2000)))!;
        var cargo = doc.InstanceDefinitions.Add("Cargo", string.Empty, Point3d.Origin, new GeometryBase[] { box }, null);
        AddBlock(doc, cargo, Transform.Translation(30000, 0, 10000),
            ("POL", "Rotterdam"), ("POD", "Houston"), ("Ref", "A"), ("Items", "Crane base"), ("Weight", "1025"));
        AddBlock(doc, cargo, Transform.Translation(70000, 5000, 10000),
            ("POL", "Rotterdam"), ("POD", "Houston"), ("Ref", "B"), ("Items", "Tower"), ("Weight", "500"));
        return doc;
    }

    /// <summary>
    /// Each key and value pair becomes a user string on the inserted instance, where the commands
    /// read Id, Weight and similar fields.
    /// </summary>
    private static void AddBlock(RhinoDoc doc, int definition, Transform xform, params (string Key, string Value)[] strings)
    {
        var attributes = new ObjectAttributes();
        foreach (var (key, value) in strings)
            attributes.SetUserString(key, value);
        doc.Objects.AddInstanceObject(definition, xform, attributes);
    }
}
