// Stand-in for RhinoCommon (Rhino can't be had here): command-line prompts. Each prompt writes its
// text to RhinoApp.CommandLineOut and takes its answer from the next line of RhinoApp.CommandLineIn
// (words left over from a RunScript call are used first). Answer format, one line per prompt:
//   point           x,y,z  (or x,y for z = 0), numbers with '.' as decimal separator
//   object pick     one or more object ids (Guid) separated by spaces, or "sel" for the current selection
//   option          the option's English name (a toggle flips; "Name=ON" / "Name=OFF" sets it)
//   number          a number (Dialogs.ShowNumberBox)
//   string          the text itself (where a prompt takes text)
//   (empty line)    Enter: GetResult.Nothing (a number box keeps its value)
//   cancel          GetResult.Cancel, as is the end of the input; an answer the prompt can't use is
//                   reported and also cancels (an object pick naming too few usable objects asks again)
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Option = 3,
        Number = 4,
        Color = 5,
        Undo = 6,
        Miss = 7,
        Point = 8,
        Point2d = 9,
        Line2d = 10,
        Rectangle2d = 11,
        Object = 12,
        String = 13,
        ExitRhino = 0x0FFFFFFF,
    }

    /// <summary>Reads prompt answers (see the format at the top of this file).</summary>
    internal static partial class Prompts
    {
        private static readonly Queue<string> s_scriptAnswers = new();

        internal static void PushScriptAnswers(IEnumerable<string> answers)
        {
            foreach (var a in answers)
                s_scriptAnswers.Enqueue(a);
        }

        internal static void ClearScriptAnswers() => s_scriptAnswers.Clear();

        /// <summary>Writes the prompt and returns the answer line; null means cancel (or end of input).</summary>
        internal static string? Ask(string prompt)
        {
            RhinoApp.Write(prompt + ": ");
            string? line;
            if (s_scriptAnswers.Count > 0)
            {
                line = s_scriptAnswers.Dequeue();
                RhinoApp.WriteLine(line);
            }
            else
            {
                line = RhinoApp.CommandLineIn.ReadLine();
                if (line == null)
                    RhinoApp.WriteLine();
            }
            if (line == null)
                return null;
            line = line.Trim();
            return string.Equals(line, "cancel", StringComparison.OrdinalIgnoreCase) ? null : line;
        }

        internal static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Unset;
            var parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3)
                return false;
            var values = new double[3];
            for (var i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                    return false;
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        internal static bool TryParseNumber(string text, out double value) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}

namespace Rhino.Input.Custom
{
    public partial class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            OffValue = offValue;
            OnValue = onValue;
        }

        public bool CurrentValue { get; set; }
        internal string OffValue { get; }
        internal string OnValue { get; }
    }

    public partial class CommandLineOption
    {
        internal CommandLineOption(int index, string englishName) { Index = index; EnglishName = englishName; }
        public int Index { get; }
        public string EnglishName { get; }
    }

    /// <summary>What every prompt shares: its text, options, default and result.</summary>
    public abstract partial class GetBaseClass : IDisposable
    {
        private readonly List<(CommandLineOption option, OptionToggle toggle)> _options = new();
        private string _prompt = string.Empty;
        private string? _default;
        private bool _acceptString;
        private string? _string;

        protected GetResult LastResult { get; set; } = GetResult.NoResult;

        public void SetCommandPrompt(string prompt) => _prompt = prompt ?? string.Empty;
        public void SetCommandPromptDefault(string defaultValue) => _default = defaultValue;
        /// <summary>Enter always answers Nothing here.</summary>
        public void AcceptNothing(bool enable) { }
        public void AcceptString(bool enable) => _acceptString = enable;

        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue)
        {
            var o = new CommandLineOption(_options.Count + 1, englishName);
            _options.Add((o, toggleValue));
            return o.Index;
        }


        public string StringResult() => _string ?? string.Empty;

        /// <summary>Success for a real answer, Cancel for cancel, Nothing for Enter.</summary>
        public Commands.Result CommandResult() => LastResult switch
        {
            GetResult.Cancel => Commands.Result.Cancel,
            GetResult.Nothing => Commands.Result.Nothing,
            GetResult.NoResult => Commands.Result.Failure,
            _ => Commands.Result.Success,
        };

        /// <summary>Prompt text as Rhino shows it: "Prompt &lt;default&gt; ( Option=Value ... )".</summary>
        private string PromptText()
        {
            var text = _prompt;
            if (!string.IsNullOrEmpty(_default))
                text += " <" + _default + ">";
            if (_options.Count > 0)
                text += " ( " + string.Join(" ", _options.Select(o =>
                    $"{o.option.EnglishName}={(o.toggle.CurrentValue ? o.toggle.OnValue : o.toggle.OffValue)}")) + " )";
            return text;
        }

        /// <summary>Asks once. Option, Enter and cancel answers are handled here; anything else goes to the prompt's own parser.</summary>
        protected GetResult AskOnce(Func<string, GetResult?> parse)
        {
            _string = null;
            var line = Prompts.Ask(PromptText());
            if (line == null)
                return LastResult = GetResult.Cancel;
            if (line.Length == 0)
                return LastResult = GetResult.Nothing;
            if (TryOption(line))
                return LastResult = GetResult.Option;
            var parsed = parse(line);
            if (parsed.HasValue)
                return LastResult = parsed.Value;
            if (_acceptString)
            {
                _string = line;
                return LastResult = GetResult.String;
            }
            RhinoApp.WriteLine($"Unknown answer \"{line}\".");
            return LastResult = GetResult.Cancel;
        }

        private bool TryOption(string line)
        {
            var name = line;
            string? value = null;
            var eq = line.IndexOf('=');
            if (eq > 0)
            {
                name = line.Substring(0, eq).Trim();
                value = line.Substring(eq + 1).Trim();
            }
            foreach (var (option, toggle) in _options)
            {
                if (!string.Equals(option.EnglishName, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                toggle.CurrentValue = value == null
                        ? !toggle.CurrentValue
                        : string.Equals(value, toggle.OnValue, StringComparison.OrdinalIgnoreCase) || value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                return true;
            }
            return false;
        }

        public void Dispose() { }
    }

    public partial class GetOption : GetBaseClass
    {
        public GetResult Get() => AskOnce(_ => null);
    }

    public partial class GetPoint : GetBaseClass
    {
        private Point3d _point = Point3d.Unset;

        public Point3d Point() => _point;

        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }
        public bool ConstrainToConstructionPlane(bool throughBasePoint) => true;

        /// <summary>Raised while the mouse moves; nothing moves here, so it is never raised.</summary>
        public event EventHandler<GetPointDrawEventArgs>? DynamicDraw;

        public GetResult Get() => AskOnce(line =>
        {
            if (!Prompts.TryParsePoint(line, out var p))
                return null;
            _point = p;
            return GetResult.Point;
        });
    }

    public partial class GetPointDrawEventArgs : Display.DrawEventArgs
    {
        internal GetPointDrawEventArgs(RhinoDoc doc, Point3d currentPoint) : base(doc) { CurrentPoint = currentPoint; }
        public Point3d CurrentPoint { get; }
    }

    public partial class GetObject : GetBaseClass
    {
        private readonly List<ObjRef> _objects = new();
        private bool _preSelect = true;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public bool SubObjectSelect { get; set; } = true;
        public bool GroupSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; } = true;

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;

        public ObjRef[] Objects() => _objects.ToArray();


        /// <summary>Pre-selected objects are taken first; otherwise the answer names the objects (ids or "sel").</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _objects.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return LastResult = GetResult.Cancel;

            if (_preSelect)
            {
                var pre = doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList();
                if (pre.Count >= Math.Max(1, minimumNumber))
                {
                    _objects.AddRange(Limit(pre, maximumNumber).Select(o => new ObjRef(o)));
                    return LastResult = GetResult.Object;
                }
            }

            while (true)
            {
                var r = AskOnce(line =>
                {
                    var picked = Pick(doc, line);
                    if (picked == null)
                        return null;
                    if (picked.Count < Math.Max(1, minimumNumber))
                    {
                        RhinoApp.WriteLine($"Select at least {Math.Max(1, minimumNumber)} object(s).");
                        return GetResult.Miss;
                    }
                    if (DeselectAllBeforePostSelect)
                        doc.Objects.UnselectAll();
                    foreach (var o in Limit(picked, maximumNumber))
                    {
                        o.Select(true);
                        _objects.Add(new ObjRef(o));
                    }
                    return GetResult.Object;
                });
                if (r != GetResult.Miss)
                    return r;
            }
        }

        private static IEnumerable<RhinoObject> Limit(List<RhinoObject> objects, int maximum) =>
            maximum > 0 ? objects.Take(maximum) : objects;

        private bool Accepts(RhinoObject o) =>
            !o.IsDeleted && (GeometryFilter == ObjectType.AnyObject || (o.ObjectType & GeometryFilter) != 0);

        /// <summary>Objects named by the answer; null when it names none (not ids, not "sel").</summary>
        private List<RhinoObject>? Pick(RhinoDoc doc, string line)
        {
            if (string.Equals(line, "sel", StringComparison.OrdinalIgnoreCase))
                return doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList();
            var result = new List<RhinoObject>();
            foreach (var word in line.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Guid.TryParse(word, out var id))
                    return null;
                var o = doc.Objects.FindId(id);
                if (o == null || !Accepts(o))
                {
                    RhinoApp.WriteLine($"Object {id} can't be picked here.");
                    continue;
                }
                if (GroupSelect && o.Attributes.GetGroupList() is { } groups)
                    foreach (var g in groups)
                        result.AddRange(doc.Objects.FindByGroup(g).Where(Accepts));
                result.Add(o);
            }
            return result.Distinct().ToList();
        }
    }

}

namespace Rhino.Input
{
    using Rhino.Input.Custom;

    public static partial class RhinoGet
    {
        public static Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
        {
            using var gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.AcceptNothing(acceptNothing);
            gp.Get();
            point = gp.Point();
            return gp.CommandResult();
        }

    }
}
