/*
 * Each test runs a Grasshopper command through RunThenIdle, which records the command-line output
 * written before and after one idle event. A second idle then checks that nothing further is
 * printed. The success case finds blockstow.gh in the nearest ship-model folder above the test
 * binaries. The failure case points NORVODEX_SEARCH_PATHS at an empty ship-model folder and reads
 * the notification from the redirected console. Output redirection and environment changes are
 * undone in finally blocks.
 */
using NorvoDex.Plugin.Commands.Grasshopper;
using Rhino;
using Rhino.Commands;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// The Grasshopper commands find their definition under ship-model/Grasshopper and, on the next
/// idle, hand `-GrasshopperPlayer "<file>"` to the script runner (the stand-in's RunScript checks
/// the file and reports that it ran it).
/// </summary>
[Collection("Plugin")]
public class GrasshopperTests
{
    private readonly PluginFixture _fixture;

    public GrasshopperTests(PluginFixture fixture) => _fixture = fixture;

    /// <summary>
    /// The command runs on a new document; its output is split into what it printed itself and what
    /// the first idle added.
    /// </summary>
    private (Result Result, string BeforeIdle, string AfterIdle) RunThenIdle(Command command)
    {
        var output = new StringWriter();
        RhinoApp.CommandLineOut = output;
        try
        {
            var result = RhinoApp.RunCommand(command, _fixture.NewDocument(), RunMode.Interactive);
            var beforeIdle = output.ToString();
            RhinoApp.RaiseIdle();
            // Only the text added by the first idle, taken past the length already seen.
            var afterIdle = output.ToString().Substring(beforeIdle.Length);
            // A second idle runs nothing more: the handler removed itself.
            RhinoApp.RaiseIdle();
            // Equal lengths prove that the second idle wrote nothing.
            Assert.Equal(beforeIdle.Length + afterIdle.Length, output.ToString().Length);
            return (result, beforeIdle, afterIdle);
        }
        finally
        {
            // Restored even when the command or an assertion throws.
            RhinoApp.CommandLineOut = Console.Out;
        }
    }

    [Fact]
    public void Blockstow_RunsItsDefinitionThroughTheScriptRunnerOnTheNextIdle()
    {
        var (result, beforeIdle, afterIdle) = RunThenIdle(new BlockStow());

        Assert.Equal(Result.Success, result);
        Assert.DoesNotContain("GrasshopperPlayer", beforeIdle);
        // The expected path is full and quoted, as it appears in the script text.
        var definition = Path.GetFullPath(Path.Combine(FindShipModel(), "Grasshopper", "blockstow.gh"));
        Assert.Contains($"_-GrasshopperPlayer \"{definition}\"", afterIdle);
        Assert.Contains("GrasshopperPlayer: blockstow.gh", afterIdle);
        Assert.DoesNotContain("failed", afterIdle);
    }

    [Fact]
    public void Pipestow_DefinitionMissing_FailsAndSchedulesNothing()
    {
        // A unique temp folder holding an empty Grasshopper directory, so the definition file
        // cannot be found.
        var emptyShipModel = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ship-model");
        Directory.CreateDirectory(Path.Combine(emptyShipModel, "Grasshopper"));
        // Saved so that finally can put the previous search path back.
        var before = Environment.GetEnvironmentVariable("NORVODEX_SEARCH_PATHS");
        Environment.SetEnvironmentVariable("NORVODEX_SEARCH_PATHS", emptyShipModel);
        var console = Console.Out;
        var popups = new StringWriter();
        Console.SetOut(popups);
        try
        {
            var (result, _, afterIdle) = RunThenIdle(new PipeStow());

            Assert.Equal(Result.Failure, result);
            // Nothing printed after the idle means no player run was scheduled.
            Assert.Equal(string.Empty, afterIdle);
            // The notification (the WPF stand-in's message box writes to the console).
            Assert.Contains("Grasshopper Player: Grasshopper definition not found", popups.ToString());
        }
        finally
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("NORVODEX_SEARCH_PATHS", before);
            // Deletes the GUID parent directory, which removes ship-model and its Grasshopper
            // folder as well.
            Directory.Delete(Path.GetDirectoryName(emptyShipModel)!, true);
        }
    }

    private static string FindShipModel()
    {
        // Walks upward from the test binaries toward the root; the nearest folder that contains
        // ship-model wins.
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "ship-model");
            if (Directory.Exists(candidate))
                return candidate;
        }

        throw new DirectoryNotFoundException("ship-model");
    }
}
