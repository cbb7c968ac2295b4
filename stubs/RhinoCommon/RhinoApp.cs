// Stand-in for RhinoCommon (Rhino can't be had here): the application object. Messages go to
// RhinoApp.CommandLineOut (standard output by default); prompts read their answers from
// RhinoApp.CommandLineIn (standard input by default, see Input/Prompts.cs for the answer format).
// RunScript runs the few Rhino commands the project scripts (_-ImportLayout, _-GrasshopperPlayer)
// and any loaded plug-in command by its English name.
using System.Collections.Concurrent;
using System.Reflection;
using Rhino.Commands;

namespace Rhino
{
    public static partial class RhinoApp
    {
        private static readonly ConcurrentQueue<Delegate> s_uiQueue = new();
        private static readonly Dictionary<string, Command> s_commands = new(StringComparer.OrdinalIgnoreCase);
        private static int s_uiThreadId = Thread.CurrentThread.ManagedThreadId;

        /// <summary>Where prompts read their answers (one line each).</summary>
        public static TextReader CommandLineIn { get; set; } = Console.In;

        /// <summary>Where messages and prompts are written.</summary>
        public static TextWriter CommandLineOut { get; set; } = Console.Out;

        public static int ExeVersion => 8;

        public static IntPtr MainWindowHandle() => IntPtr.Zero;

        public static UI.ToolbarFileCollection ToolbarFiles { get; } = new();

        public static void WriteLine() => CommandLineOut.WriteLine();
        public static void WriteLine(string message) => CommandLineOut.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => CommandLineOut.WriteLine(format, args);
        public static void Write(string message) => CommandLineOut.Write(message);
        public static void Write(string format, params object[] args) => CommandLineOut.Write(format, args);

        /// <summary>Raised when the application has nothing to do (see RaiseIdle).</summary>
        public static event EventHandler? Idle;

        /// <summary>Runs queued UI-thread work, then raises Idle: the host calls this between commands.</summary>
        public static void RaiseIdle()
        {
            s_uiThreadId = Thread.CurrentThread.ManagedThreadId;
            while (s_uiQueue.TryDequeue(out var action))
                action.DynamicInvoke();
            Idle?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Runs now on the UI thread; from another thread it waits for the next RaiseIdle.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            if (Thread.CurrentThread.ManagedThreadId == s_uiThreadId)
            {
                method.DynamicInvoke(args);
                return;
            }
            s_uiQueue.Enqueue(args == null || args.Length == 0 ? method : new Action(() => method.DynamicInvoke(args)));
        }

        public static void InvokeOnUiThread(Action action) => InvokeOnUiThread((Delegate)action);


        /// <summary>Runs a script in the document: a leading "!" is dropped, "_" and "-" prefixes are ignored,
        /// quoted words stay whole, and the words after a command name answer its prompts.</summary>
        public static bool RunScript(uint documentSerialNumber, string script, bool echo)
        {
            var doc = RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber) ?? RhinoDoc.ActiveDoc;
            if (doc == null || string.IsNullOrWhiteSpace(script))
                return false;
            if (echo)
                WriteLine(script);
            var words = Tokenize(script.TrimStart().TrimStart('!'));
            var ok = true;
            var i = 0;
            while (i < words.Count)
            {
                var name = CommandName(words[i++]);
                var args = new List<string>();
                while (i < words.Count && !IsCommandWord(words[i]))
                    args.Add(words[i++]);
                ok &= RunOne(doc, name, args);
            }
            return ok;
        }

        public static bool RunScript(string script, bool echo) =>
            RhinoDoc.ActiveDoc != null && RunScript(RhinoDoc.ActiveDoc.RuntimeSerialNumber, script, echo);

        private static bool RunOne(RhinoDoc doc, string name, List<string> args)
        {
            switch (name.ToLowerInvariant())
            {
                case "enterend":
                case "enter":
                    return true;
                case "importlayout":
                    return args.Count > 0 && FileIO.File3dmIO.ImportLayouts(doc, args[0]) > 0;
                case "grasshopperplayer":
                    // Grasshopper can't run here: the definition file is only checked.
                    if (args.Count == 0 || !File.Exists(args[0]))
                        return false;
                    WriteLine($"GrasshopperPlayer: {Path.GetFileName(args[0])} (Grasshopper is not available; nothing was computed).");
                    return true;
                case "undo":
                    return doc.Undo();
            }

            var command = FindCommand(name);
            if (command == null)
            {
                WriteLine($"Unknown command: {name}");
                return false;
            }
            Input.Prompts.PushScriptAnswers(args);
            try
            {
                return RunCommand(command, doc, RunMode.Scripted) == Result.Success;
            }
            finally
            {
                Input.Prompts.ClearScriptAnswers();
            }
        }

        /// <summary>Runs a command as Rhino does when its name is typed.</summary>
        public static Result RunCommand(Command command, RhinoDoc doc, RunMode mode)
        {
            var method = typeof(Command).GetMethod("RunCommand", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;
            try
            {
                return (Result)method.Invoke(command, new object[] { doc, mode })!;
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>The loaded command with this English name (created once).</summary>
        public static Command? FindCommand(string englishName)
        {
            lock (s_commands)
            {
                if (s_commands.TryGetValue(englishName, out var known))
                    return known;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray()!; }
                    foreach (var t in types)
                    {
                        // IsSubclassOf walks base types only, so a type whose fields can't load is skipped, not thrown.
                        if (t.IsAbstract || !t.IsSubclassOf(typeof(Command)) || t.GetConstructor(Type.EmptyTypes) == null)
                            continue;
                        if (s_commands.Values.Any(c => c.GetType() == t))
                            continue;
                        var c = (Command)Activator.CreateInstance(t)!;
                        s_commands[c.EnglishName] = c;
                    }
                }
                return s_commands.TryGetValue(englishName, out var found) ? found : null;
            }
        }

        private static bool IsCommandWord(string word) =>
            word.StartsWith("_", StringComparison.Ordinal) || (word.Length > 1 && word[0] == '-' && char.IsLetter(word[1]));

        private static string CommandName(string word) => word.TrimStart('_', '-');

        private static List<string> Tokenize(string text)
        {
            var words = new List<string>();
            var current = new System.Text.StringBuilder();
            var quoted = false;
            foreach (var ch in text)
            {
                if (ch == '"') { quoted = !quoted; continue; }
                if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (current.Length > 0) { words.Add(current.ToString()); current.Clear(); }
                    continue;
                }
                current.Append(ch);
            }
            if (current.Length > 0) words.Add(current.ToString());
            return words;
        }
    }
}

namespace Rhino.Commands
{
    public enum Result
    {
        Success = 0,
        Cancel = 1,
        Nothing = 2,
        Failure = 3,
        UnknownCommand = 4,
        CancelModelessDialog = 5,
        ExitRhino = 0x0FFFFFFF,
    }
}
