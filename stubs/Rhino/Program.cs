// Stand-in for the Rhino application (Rhino can't be had here): does Rhino's part with a plug-in and no more.
// Usage: mono Rhino.exe <plug-in dll> [file.3dm]
// Loads the plug-in assembly, creates its PlugIn subclass and calls its load, creates its commands, opens the
// file (or a new document), then reads command names from standard input and runs them; a prompt inside a command
// takes its answer from the next input line. RhinoApp.Idle fires between commands. Besides the plug-in's commands
// it answers _Save, _SaveAs <path> and _Exit; an unknown name is refused. End of input ends it like _Exit.
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace RhinoHost;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("Usage: Rhino.exe <plug-in dll> [file.3dm]");
            return 2;
        }

        // A plug-in's own dependencies are found in its folder by simple name, as Rhino finds them
        // (the pre-serialized resources, for one, ask for a System.Resources.Extensions by name).
        var plugInFolder = Path.GetDirectoryName(Path.GetFullPath(args[0]))!;
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            var file = Path.Combine(plugInFolder, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
        var plugInAssembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
        Type[] types;
        try { types = plugInAssembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray()!; }
        var plugInType = types.FirstOrDefault(t => !t.IsAbstract && typeof(PlugIn).IsAssignableFrom(t));
        if (plugInType == null)
        {
            Console.Error.WriteLine($"No plug-in class in {args[0]}.");
            return 1;
        }

        var plugIn = (PlugIn)Activator.CreateInstance(plugInType)!;
        var loadArgs = new object?[] { string.Empty };
        var loaded = (LoadReturnCode)Invoke(plugIn, "OnLoad", loadArgs)!;
        if (loaded != LoadReturnCode.Success)
        {
            Console.Error.WriteLine($"Unable to load {plugInType.Name}: {loadArgs[0]}");
            return 1;
        }

        // Creates every command class of the loaded assemblies, as Rhino does after the load.
        RhinoApp.FindCommand(string.Empty);

        var doc = args.Length > 1 ? RhinoDoc.Open(Path.GetFullPath(args[1]), out _) : RhinoDoc.Create(null);
        if (doc == null)
        {
            Console.Error.WriteLine($"Unable to open {args[1]}.");
            return 1;
        }

        while (true)
        {
            RhinoApp.RaiseIdle();
            RhinoApp.Write("Command: ");
            var line = RhinoApp.CommandLineIn.ReadLine();
            if (line == null)
                break;
            var words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            var name = words[0].TrimStart('_', '-');
            if (name.Equals("Exit", StringComparison.OrdinalIgnoreCase))
                break;
            if (name.Equals("Save", StringComparison.OrdinalIgnoreCase) || name.Equals("SaveAs", StringComparison.OrdinalIgnoreCase))
            {
                var path = words.Length > 1 ? words[1].Trim().Trim('"') : doc.Path;
                var saved = !string.IsNullOrEmpty(path) && doc.WriteFile(Path.GetFullPath(path), new FileWriteOptions());
                RhinoApp.WriteLine(saved ? $"Saved {path}" : "Nothing saved: give a file name.");
                continue;
            }

            var command = RhinoApp.FindCommand(name);
            if (command == null)
            {
                RhinoApp.WriteLine($"Unknown command: {name}");
                continue;
            }

            try
            {
                RhinoApp.WriteLine($"{command.EnglishName}: {RhinoApp.RunCommand(command, doc, RunMode.Interactive)}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"{command.EnglishName}: {Result.Failure} ({ex.GetType().Name}: {ex.Message})");
            }
        }

        Invoke(plugIn, "OnShutdown", Array.Empty<object?>());
        return 0;
    }

    private static object? Invoke(PlugIn plugIn, string name, object?[] args) =>
        typeof(PlugIn).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(plugIn, args);
}
