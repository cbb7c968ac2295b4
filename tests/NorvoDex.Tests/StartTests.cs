/*
 * Checks that the plug-in starts: every service type its ConfigureServices registers and every T
 * passed to a ServiceLocator generic call is resolved from the loaded container, the panel command
 * toggles the dock panel, and Rhino.exe run under mono handles a saved file, an unknown command
 * and a missing file. The tests share the collection fixture, so the plug-in is loaded once for
 * them all. Resolution happens in a scope whose DocumentContext has been given a document first.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using NorvoDex.Plugin;
using NorvoDex.Plugin.Commands;
using NorvoDex.Plugin.Services;
using NorvoDex.Plugin.UI.Pannels;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Xunit;

namespace NorvoDex.Tests;

/// <summary>
/// The start: the plug-in loads through its own OnLoad on the stand-in, its container gives every
/// service the commands and view models ask for, and the panel command toggles the panel.
/// </summary>
[Collection("Plugin")]
public class StartTests
{
    private readonly PluginFixture _plugin;

    public StartTests(PluginFixture plugin) => _plugin = plugin;

    [Fact]
    public void Load_ResolvesEveryRegisteredServiceAndEveryTypeTheCommandsAsk()
    {
        // The registrations, read off the plug-in's own ConfigureServices.
        var registrations = new ServiceCollection();
        // ConfigureServices is invoked only to list the registered service types; resolution is
        // done on the plug-in's own container, not on this collection.
        typeof(NorvoDexPlugin).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { registrations });
        var asked = ServiceLocatorTypes().ToList();
        Assert.NotEmpty(asked);
        // Distinct keeps a type that is both registered and asked for from being resolved twice.
        var wanted = registrations.Select(service => service.ServiceType).Concat(asked).Distinct();

        using var scope = _plugin.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<DocumentContext>().Doc = _plugin.NewDocument();
        var failures = new List<string>();
        foreach (var type in wanted)
        {
            // Every failure is caught and recorded with its innermost exception, so a single
            // assertion message lists all unresolvable types instead of stopping at the first.
            try { scope.ServiceProvider.GetRequiredService(type); }
            catch (Exception ex) { failures.Add($"{type.Name}: {ex.GetBaseException().GetType().Name}: {ex.GetBaseException().Message}"); }
        }

        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
    }

    [Fact]
    public void ShowEllarixPanel_OpensThenCloses()
    {
        var doc = _plugin.NewDocument();
        var command = new ShowEllarixPanel();
        // The starting visibility is recorded rather than assumed, so two runs must first flip it
        // and then restore it, whichever state the panel began in.
        var wasVisible = Panels.IsPanelVisible(typeof(DockPanelHost));

        Assert.Equal(Result.Success, RhinoApp.RunCommand(command, doc, RunMode.Interactive));
        Assert.Equal(!wasVisible, Panels.IsPanelVisible(typeof(DockPanelHost)));
        Assert.Equal(Result.Success, RhinoApp.RunCommand(command, doc, RunMode.Interactive));
        Assert.Equal(wasVisible, Panels.IsPanelVisible(typeof(DockPanelHost)));
    }

    [Fact]
    public void RhinoExe_OpensTheFileItSaved_RefusesAnUnknownCommandAndAMissingFile()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".3dm");
        try
        {
            // With no file argument, the run saves a new file with _SaveAs, and its output must
            // confirm the save.
            Assert.Contains($"Saved {file}", RhinoExe($"_SaveAs {file}\n_Exit\n").Output);

            var (exitCode, output) = RhinoExe("br_NoSuchCommand\n_Exit\n", file);
            // An unknown command is reported, but the exit code stays 0 and no error line is
            // logged.
            Assert.Equal(0, exitCode);
            Assert.Contains("Unknown command: br_NoSuchCommand", output);
            Assert.DoesNotContain("[ERRO]", output);

            (exitCode, output) = RhinoExe("_Exit\n", file + ".missing.3dm");
            // A path that does not exist makes the process exit with 1.
            Assert.Equal(1, exitCode);
            Assert.Contains("Unable to open", output);
        }
        finally { File.Delete(file); }
    }

    /// <summary>Runs the start exe on the plug-in (and a file) with the input lines; its exit code and output (with errors).</summary>
    private static (int ExitCode, string Output) RhinoExe(string input, string file = "")
    {
        var dir = Path.GetDirectoryName(typeof(StartTests).Assembly.Location)!;
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(dir, "Rhino.exe")}\" \"{typeof(NorvoDexPlugin).Assembly.Location}\" {(file == "" ? "" : $"\"{file}\"")}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        // Closing stdin marks the end of the scripted input.
        process.StandardInput.Close();
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // and stall the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // A process that hangs past 60 seconds fails the test.
        Assert.True(process.WaitForExit(60000));
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>The T of every ServiceLocator.Get&lt;T&gt;/LazyGet&lt;T&gt; the plug-in calls: each call of a generic
    /// method instance is a MethodSpec row (token table 0x2B) of its module.</summary>
    private static IEnumerable<Type> ServiceLocatorTypes()
    {
        var module = typeof(NorvoDexPlugin).Module;
        // Rows start at 1, and the loop ends at the first row number that is out of range.
        for (var row = 1; ; row++)
        {
            MethodBase called;
            try { called = module.ResolveMethod(0x2B000000 | row)!; }
            catch (ArgumentOutOfRangeException) { yield break; }
            catch (Exception ex) when (ex is TypeLoadException or MissingMethodException) { continue; } // WPF members Mono lacks
            // Only calls declared on ServiceLocator count, and their single generic argument is
            // the requested T; an open generic parameter is skipped because it cannot be resolved.
            var type = called.DeclaringType == typeof(ServiceLocator) ? called.GetGenericArguments()[0] : null;
            if (type is { IsGenericParameter: false })
                yield return type;
        }
    }
}
