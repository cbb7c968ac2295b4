// Stand-in for RhinoCommon (Rhino can't be had here): display conduits, the display pipeline and
// view capture settings. Nothing is drawn here: conduits can be enabled, and the pipeline's draw
// calls do nothing; capture settings keep what they are given for FilePdf.
using System.Drawing;
using Point = System.Drawing.Point;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public abstract partial class DisplayConduit
    {
        /// <summary>
        /// Here the flag only records the value; in Rhino enabling a conduit hooks it into the
        /// display pipeline, which then calls the virtual methods below during each redraw.
        /// </summary>
        public bool Enabled { get; set; }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }
    }

    public partial class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoDoc doc)
        {
            RhinoDoc = doc;
            Viewport = doc.Views.ActiveView?.ActiveViewport ?? new RhinoViewport(Guid.NewGuid(), "Top");
            Display = new DisplayPipeline();
        }

        public RhinoDoc RhinoDoc { get; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    public partial class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoDoc doc) : base(doc) { }

        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;

        public void IncludeBoundingBox(BoundingBox box) => BoundingBox = BoundingBox.Union(BoundingBox, box);
    }

    /// <summary>Draw calls; nothing is drawn here.</summary>
    public partial class DisplayPipeline
    {
        internal DisplayPipeline() { }

        /// <summary>
        /// Both draw calls do nothing in this stub; in Rhino the first draws the object with the
        /// transform applied and the second draws text at a screen position.
        /// </summary>
        public void DrawObject(RhinoObject rhinoObject, Transform xform) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool centered, int height) { }
    }

    public partial class ViewCaptureSettings : IDisposable
    {
        public ViewCaptureSettings(RhinoPageView sourcePageView, double dpi)
        {
            Document = sourcePageView.Document;
            PageView = sourcePageView;
            Resolution = dpi;
        }

        public enum AnchorLocation
        {
            LowerLeft = 0,
            UpperLeft = 1,
            LowerRight = 2,
            UpperRight = 3,
            Center = 4,
        }

        public enum ColorMode
        {
            DisplayColor = 0,
            PrintColor = 1,
            BlackAndWhite = 2,
        }

        public RhinoDoc Document { get; }
        internal RhinoPageView PageView { get; }
        internal RhinoViewport? Viewport { get; private set; }
        public double Resolution { get; set; }
        internal Size MediaSize { get; private set; }
        public AnchorLocation OffsetAnchor { get; set; }
        public ColorMode OutputColor { get; set; } = ColorMode.DisplayColor;
        public bool UsePrintWidths { get; set; }
        public bool DrawBackground { get; set; } = true;
        public bool DrawAxis { get; set; }
        public bool RasterMode { get; set; }
        internal double ModelScale { get; private set; } = 1.0;
        internal bool ScaleToFit { get; private set; }

        public bool IsValid => Resolution > 0 && MediaSize.Width > 0 && MediaSize.Height > 0 && !PageView.Closed;

        public void SetViewport(RhinoViewport viewport) => Viewport = viewport;

        /// <summary>
        /// cropRectangle is ignored in this stub and only the media size is kept; in Rhino the
        /// rectangle sets the part of the media that is captured.
        /// </summary>
        public void SetLayout(Size mediaSize, Rectangle cropRectangle)
        {
            MediaSize = mediaSize;
        }

        /// <summary>
        /// Empty in this stub, so no offset is kept; in Rhino it sets where the capture lies on the
        /// media, measured in the given units from the anchor or margin.
        /// </summary>
        public void SetOffset(UnitSystem lengthUnits, bool fromMargin, double x, double y) { }

        public void SetModelScaleToFit(bool promptOnChange) => ScaleToFit = true;

        public void SetModelScaleToValue(double scale)
        {
            ScaleToFit = false;
            ModelScale = scale;
        }

        /// <summary>
        /// Does nothing here; in Rhino it frees the native capture settings.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Rhino.UI
{
    using Rhino.Display;

    public enum MouseButton
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 4,
    }

    /// <summary>Mouse hooks in views; there is no mouse here: a press, a move and a release are
    /// delivered by RaiseMouseDown/Move/Up (as the host would) to every enabled hook.</summary>
    public abstract partial class MouseCallback
    {
        private static readonly List<MouseCallback> s_enabled = new();

        public bool Enabled
        {
            get { lock (s_enabled) return s_enabled.Contains(this); }
            set { lock (s_enabled) { s_enabled.Remove(this); if (value) s_enabled.Add(this); } }
        }

        public static void RaiseMouseDown(RhinoView view, Point viewportPoint, MouseButton button) =>
            Raise((hook, e) => hook.OnMouseDown(e), new MouseCallbackEventArgs(view, viewportPoint, button));

        public static void RaiseMouseMove(RhinoView view, Point viewportPoint) =>
            Raise((hook, e) => hook.OnMouseMove(e), new MouseCallbackEventArgs(view, viewportPoint, MouseButton.None));

        /// <summary>A mouse button released at a client pixel of the view.</summary>
        public static void RaiseMouseUp(RhinoView view, Point viewportPoint, MouseButton button) =>
            Raise((hook, e) => hook.OnMouseUp(e), new MouseCallbackEventArgs(view, viewportPoint, button));

        private static void Raise(Action<MouseCallback, MouseCallbackEventArgs> deliver, MouseCallbackEventArgs e)
        {
            MouseCallback[] hooks;
            lock (s_enabled) hooks = s_enabled.ToArray();
            foreach (var hook in hooks)
                deliver(hook, e);
        }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
    }

    public partial class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, Point viewportPoint, MouseButton button)
        {
            View = view;
            ViewportPoint = viewportPoint;
            MouseButton = button;
        }

        public RhinoView View { get; }
        public Point ViewportPoint { get; }
        public MouseButton MouseButton { get; }
        /// <summary>
        /// Raise does not read this, so every enabled hook still gets the event after one sets it;
        /// in Rhino setting it stops Rhino's own handling of the mouse event.
        /// </summary>
        public bool Cancel { get; set; }
    }

    public static partial class Dialogs
    {
        /// <summary>Asks for a number on the command line (Enter keeps it); false on cancel.</summary>
        public static bool ShowNumberBox(string title, string message, ref double rdNumber, double minimum, double maximum)
        {
            while (true)
            {
                var line = Input.Prompts.Ask($"{title}: {message} <{rdNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)}>");
                if (line == null)
                    return false;
                if (line.Length == 0)
                    return true;
                if (Input.Prompts.TryParseNumber(line, out var value) && value >= minimum && value <= maximum)
                {
                    rdNumber = value;
                    return true;
                }
                RhinoApp.WriteLine($"Enter a number from {minimum} to {maximum}.");
            }
        }
    }
}
