/*
 * Draws three orthographic views of a cargo object (side, top and aft) on a WPF canvas and lets
 * the user select and drag lifting points in any of them. Render clears the canvas and rebuilds
 * every shape and the list of pane placements. It runs when the control loads, when the data
 * context changes, when the canvas is resized and when the view-model raises RenderInvalidated.
 * The mouse handlers rely on the panes stored by the most recent Render. They turn a pixel back
 * into two object coordinates, keep the third coordinate from the selected point, and pass the
 * result to the view-model's UpdateSelectedPoint. Drag state lasts from mouse-down to mouse-up,
 * and the canvas holds mouse capture for that whole span.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Utils;
using NorvoDex.Plugin.UI.ViewModels;

namespace NorvoDex.Plugin.UI.Views
{
    /// <summary>
    /// Interactive orthographic viewport for the cargo object. It renders the
    /// projection supplied by the view-model and acts as the picking layer for the
    /// lifting points.
    ///
    /// The three outlines sit side by side on a shared pixel scale and off the same
    /// <see cref="Axis"/> map the lifting points use. The points are pick-targets on
    /// every view, so a single point can be dragged from any view; the dragged value
    /// feeds the view-model, which re-renders this canvas via <c>RenderInvalidated</c>.
    /// </summary>
    public partial class CargoLiftingPointView : UserControl
    {
        // Layout (outer margin and gap between views)
        private const double Pad = 30;
        /// <summary>
        /// Only one gap runs in each direction: between side and aft horizontally, and between side
        /// and top vertically. That is why Render subtracts Gap once from each available dimension.
        /// </summary>
        private const double Gap = 34;
        private const double MarkerRadius = 7;
        /// <summary>
        /// The hit radius is larger than the drawn marker radius (11 against 7 pixels), so a click
        /// just outside the circle still picks the point.
        /// </summary>
        private const double HitRadius = 11;

        /// <summary>
        /// The brushes are static and frozen, so every instance and every render shares one
        /// read-only brush instead of allocating new ones.
        /// </summary>
        private static readonly Brush GeometryBrush = FrozenRgb(150, 185, 225);
        private static readonly Brush FrameStroke = FrozenRgb(80, 90, 105);
        private static readonly Brush CaptionBrush = FrozenRgb(170, 170, 170);
        private static readonly Brush CogBrush = FrozenRgb(220, 60, 60);
        private static readonly Brush MessageBrush = FrozenRgb(180, 180, 180);
        private static readonly Brush SelectedStroke = FrozenRgb(255, 170, 40);
        private static readonly Brush NormalStroke = FrozenRgb(235, 235, 235);
        private static readonly Brush SelectedFill = FrozenArgb(120, 255, 170, 40);
        private static readonly Brush NormalFill = FrozenArgb(60, 235, 235, 235);

        /// <summary>
        /// This is null whenever the DataContext is not a CargoLiftingPointViewModel. Render and
        /// the mouse-down handler return early in that case.
        /// </summary>
        private CargoLiftingPointViewModel? _viewModel;
        /// <summary>
        /// The drag flag and pane are set together in BeginDrag and cleared together on mouse-up.
        /// While a drag is active, moves are interpreted only in the pane where it started.
        /// </summary>
        private bool _dragging;
        private ProjectionViewport? _dragViewport;
        /// <summary>
        /// Render rebuilds this list in the order side, top, aft. Hit-testing and pane lookup walk
        /// it in that order, and an empty list means the last Render drew nothing pickable.
        /// </summary>
        private readonly List<ProjectionViewport> _viewports = new();

        public CargoLiftingPointView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // Unsubscribing on unload stops the view-model's event from calling Render on a
            // control that is no longer shown.
            Unloaded += (_, _) => Detach();
            // Loading again takes the subscription back, without doubling it on the first load.
            Loaded += (_, _) =>
            {
                Detach();
                if (_viewModel is not null)
                    _viewModel.RenderInvalidated += Render;
                // Before layout the canvas size is zero, so this call may draw nothing. The
                // size-changed handler then redraws once the canvas has a real size.
                Render();
            };
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detach still sees the previous view-model here, so the old one stops driving this
            // canvas before the field is replaced.
            Detach();
            _viewModel = e.NewValue as CargoLiftingPointViewModel;

            if (_viewModel is not null)
                _viewModel.RenderInvalidated += Render;

            // Rendering with a non-matching context clears the canvas, because Render returns
            // right after emptying it.
            Render();
        }

        private void Detach()
        {
            if (_viewModel is not null)
                _viewModel.RenderInvalidated -= Render;
        }

        private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e) => Render();

        // ── Rendering ────────────────────────────────────────────────────

        private void Render()
        {
            var canvas = DrawingCanvas;
            if (canvas is null)
                return;

            // Both lists are emptied before any early return. Every bail-out therefore leaves an
            // empty canvas and no stale panes for the mouse handlers to hit-test.
            canvas.Children.Clear();
            _viewports.Clear();

            var projection = _viewModel?.Projection;
            if (projection is null)
                return;

            double w = canvas.ActualWidth;
            double h = canvas.ActualHeight;
            // Before the first layout pass ActualWidth and ActualHeight are zero, so there is
            // nothing to size against yet.
            if (w <= 1 || h <= 1)
                return;

            double L = projection.LengthMm, W = projection.WidthMm, Ht = projection.HeightMm;
            // A zero extent on any axis would make a pane flat and could leave the scale
            // undefined. A message is shown instead of outlines.
            if (L <= 0 || W <= 0 || Ht <= 0)
            {
                AddCenteredMessage(canvas, w, h, "Cargo has no geometry to draw.");
                return;
            }

            // Side (top left), top (below side) and aft (right of side) share one scale,
            // so the views stay aligned along their common axes.
            double wAvail = w - 2 * Pad - Gap;
            double hAvail = h - 2 * Pad - Gap;
            // Width must hold length plus width because side and aft sit next to each other, and
            // height must hold height plus width because side and top are stacked. Example: an
            // 800×600 canvas with L=10000, W=2000, Ht=3000 gives wAvail=706 and hAvail=506, so
            // s=min(706/12000, 506/5000)≈0.0588 px per mm.
            double s = Math.Min(wAvail / (L + W), hAvail / (Ht + W));
            // The scale is zero or negative when the canvas is smaller than the two pads plus the
            // gap.
            if (s <= 0)
                return;

            var sideSize = new Size(L * s, Ht * s); // across X, height Z
            var topSize = new Size(L * s, W * s);   // across X, width Y
            var aftSize = new Size(W * s, Ht * s);  // width Y, height Z

            double blockWidth = sideSize.Width + Gap + aftSize.Width;
            double blockHeight = sideSize.Height + Gap + topSize.Height;
            // Halving the leftover space centres the whole three-pane block. The unused corner at
            // bottom right stays empty.
            double originX = (w - blockWidth) / 2;
            double originY = (h - blockHeight) / 2;

            var sideOrigin = new Point(originX, originY);
            var topOrigin = new Point(originX, originY + sideSize.Height + Gap);
            var aftOrigin = new Point(originX + sideSize.Width + Gap, originY);

            _viewports.Add(CreateViewport(projection, Axis.X, Axis.Z, "Side view (X / Z)",
                projection.Side, sideOrigin, s));
            _viewports.Add(CreateViewport(projection, Axis.X, Axis.Y, "Top view (X / Y)",
                projection.Top, topOrigin, s));
            _viewports.Add(CreateViewport(projection, Axis.Y, Axis.Z, "Aft view (Y / Z)",
                projection.Aft, aftOrigin, s));

            foreach (var viewport in _viewports)
            {
                DrawViewFrame(canvas, viewport);
                DrawProjection(canvas, viewport, GeometryBrush);
            }

            DrawCog(canvas);
            DrawPoints(canvas);
        }

        /// <summary>
        /// The pane's pixel size comes from the projection's min/max bounds on its two axes, not
        /// from the length, width and height values used to compute the scale.
        /// </summary>
        private static ProjectionViewport CreateViewport(ObjectGeometryProjection projection,
            Axis uAxis, Axis vAxis, string label, ObjectProjectionView? geometry, Point origin, double scale)
        {
            var (uMin, uMax) = AxisRange(projection, uAxis);
            var (vMin, vMax) = AxisRange(projection, vAxis);

            var viewport = new ProjectionViewport(uAxis, vAxis, label, geometry);
            viewport.Place(origin, scale, uMin, uMax, vMin, vMax);

            return viewport;
        }

        /// <summary>The object's coordinate range along the given axis.</summary>
        private static (double Min, double Max) AxisRange(ObjectGeometryProjection p, Axis axis) => axis switch
        {
            Axis.X => (p.MinXMm, p.MaxXMm),
            Axis.Y => (p.MinYMm, p.MaxYMm),
            _ => (p.MinZMm, p.MaxZMm)
        };

        private void DrawCog(Canvas canvas)
        {
            // The null-forgiving operator relies on Render having returned earlier when there is
            // no view-model, since the projection was read through it.
            double x = _viewModel!.CogXMm, y = _viewModel.CogYMm, z = _viewModel.CogZMm;
            foreach (var viewport in _viewports)
                DrawCrosshair(canvas, viewport.ToPixel(x, y, z));
        }

        private void DrawPoints(Canvas canvas)
        {
            foreach (var point in _viewModel!.Points)
            {
                // Selection is matched by reference, so a different object with the same
                // coordinates is not highlighted.
                bool selected = ReferenceEquals(point, _viewModel.SelectedPoint);
                foreach (var viewport in _viewports)
                    DrawMarker(canvas, viewport.ToPixel(point), point.Index, selected);
            }
        }

        private static void DrawViewFrame(Canvas canvas, ProjectionViewport viewport)
        {
            var frame = new Rectangle
            {
                Width = viewport.Size.Width,
                Height = viewport.Size.Height,
                Stroke = FrameStroke,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 3 }
            };
            Canvas.SetLeft(frame, viewport.Origin.X);
            Canvas.SetTop(frame, viewport.Origin.Y);
            canvas.Children.Add(frame);

            var caption = new TextBlock
            {
                Text = viewport.Label,
                Foreground = CaptionBrush,
                FontSize = 11
            };
            Canvas.SetLeft(caption, viewport.Origin.X);
            // The caption sits 16 px above the frame, inside the 30 px outer pad.
            Canvas.SetTop(caption, viewport.Origin.Y - 16);
            canvas.Children.Add(caption);
        }

        /// <summary>
        /// Outline-polyline rendering of an orthographic projection. Each vertex is
        /// mapped through the viewport's <c>ToPixel</c>.
        /// </summary>
        private static void DrawProjection(Canvas canvas, ProjectionViewport viewport, Brush brush)
        {
            // Returns when the pane has no geometry or the geometry has no polylines.
            if (viewport.Geometry is not { Polylines.Count: > 0 } geometry)
                return;

            var pathData = new StreamGeometry();

            using (var ctx = pathData.Open())
            {
                foreach (var polyline in geometry.Polylines)
                {
                    if (polyline.Count < 2) // a single point can't form a segment
                        continue;

                    // Each polyline becomes its own open, unfilled figure, so separate outline
                    // segments are never joined or closed.
                    ctx.BeginFigure(viewport.ToPixel(polyline[0]), isFilled: false, isClosed: false);

                    var rest = new List<Point>(polyline.Count - 1);

                    for (int i = 1; i < polyline.Count; i++)
                        rest.Add(viewport.ToPixel(polyline[i]));

                    ctx.PolyLineTo(rest, isStroked: true, isSmoothJoin: false);
                }
            }

            // Freezing makes the finished geometry read-only, which lets WPF render it without
            // tracking changes.
            pathData.Freeze();

            canvas.Children.Add(new Path
            {
                Data = pathData,
                Stroke = brush,
                StrokeThickness = 1d,
                StrokeLineJoin = PenLineJoin.Round
            });
        }

        private static void DrawCrosshair(Canvas canvas, Point center)
        {
            // Each crosshair arm reaches 10 px from the centre, so the cross is 20 px wide and 20
            // px tall regardless of scale.
            canvas.Children.Add(MakeLine(center.X - 10, center.Y, center.X + 10, center.Y, CogBrush)); // horizontal
            canvas.Children.Add(MakeLine(center.X, center.Y - 10, center.X, center.Y + 10, CogBrush)); // vertical
        }

        private static Line MakeLine(double x1, double y1, double x2, double y2, Brush brush)
        {
            var line = new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = brush,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 3, 2 }
            };

            return line;
        }

        private static void DrawMarker(Canvas canvas, Point center, int index, bool selected)
        {
            double r = MarkerRadius;
            var brush = selected ? SelectedStroke : NormalStroke;
            var fill = selected ? SelectedFill : NormalFill;

            var ellipse = new Ellipse
            {
                Width = r * 2,
                Height = r * 2,
                Stroke = brush,
                StrokeThickness = selected ? 2.2 : 1.4,
                Fill = fill
            };
            // Canvas positions the ellipse by its top-left corner, so offsetting by the radius
            // centres it on the point.
            Canvas.SetLeft(ellipse, center.X - r);
            Canvas.SetTop(ellipse, center.Y - r);
            canvas.Children.Add(ellipse);

            var label = new TextBlock
            {
                Text = $"P{index}",
                Foreground = brush,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            };
            // The label sits just to the right of the marker and slightly above its top edge.
            Canvas.SetLeft(label, center.X + r + 1);
            Canvas.SetTop(label, center.Y - r - 2);
            canvas.Children.Add(label);
        }

        private static void AddCenteredMessage(Canvas canvas, double w, double h, string message)
        {
            var text = new TextBlock
            {
                Text = message,
                Foreground = MessageBrush,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Width = Math.Max(120, w - 40),
                TextAlignment = TextAlignment.Center
            };
            Canvas.SetLeft(text, 20);
            Canvas.SetTop(text, h / 2 - 10);
            canvas.Children.Add(text);
        }

        // ── Pointer picking / dragging ───────────────────────────────────

        private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The pane list is empty when the last Render bailed out, so there is nothing to pick
            // against.
            if (_viewModel is null || _viewports.Count == 0)
                return;

            var pos = e.GetPosition(DrawingCanvas);

            // Markers are tested first, so clicking an existing point selects it rather than
            // moving the currently selected point onto it.
            if (TryHitPoint(pos, out var hit, out var viewport))
            {
                _viewModel.SelectedPoint = hit;
                // TryHitPoint sets the pane whenever it returns true.
                BeginDrag(viewport!);
                return;
            }

            // Not on a marker: with a selection, a click relocates it along the
            // clicked view's axes.
            if (_viewModel.SelectedPoint is null)
                return;

            var target = ResolveViewport(pos);
            // A click in the pad or the gap, outside every pane frame, does nothing.
            if (target is null)
                return;

            // The point jumps to the click position at once, and the drag that starts here keeps
            // it following the mouse in the same pane.
            ApplyPick(target, pos);
            BeginDrag(target);
        }

        private void OnCanvasMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging || _viewModel?.SelectedPoint is null || _dragViewport is null)
                return;

            // The pane fixed at mouse-down is used, not the pane under the cursor. Moving past its
            // edge therefore clamps to that pane's range instead of switching to another pane's
            // axes.
            ApplyPick(_dragViewport, e.GetPosition(DrawingCanvas));
        }

        private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging)
                return;

            _dragging = false;
            _dragViewport = null;
            DrawingCanvas!.ReleaseMouseCapture();
        }

        private void BeginDrag(ProjectionViewport viewport)
        {
            _dragging = true;
            _dragViewport = viewport;
            // Capturing the mouse keeps move and up events arriving while the pointer is outside
            // the canvas, so the drag always ends on release.
            DrawingCanvas!.CaptureMouse();
        }

        /// <summary>
        /// The clicked pane supplies its two axes (clamped to its range); the third
        /// coordinate is kept from the selected point.
        /// </summary>
        private void ApplyPick(ProjectionViewport viewport, Point pos)
        {
            var point = _viewModel!.SelectedPoint;
            if (point is null)
                return;

            // FromPixel clamps both values to the pane's object range, so a point can never be
            // dragged outside the object's bounds.
            var (u, v) = viewport.FromPixel(pos);

            double x = point.X, y = point.Y, z = point.Z;
            viewport.ApplyAxes(ref x, ref y, ref z, u, v);

            _viewModel.UpdateSelectedPoint(x, y, z);
        }

        private bool TryHitPoint(Point pos, out LiftingPoint? hit, out ProjectionViewport? viewport)
        {
            // Points form the outer loop, so when markers overlap, the earliest point in Points
            // within the hit radius in any pane wins.
            foreach (var point in _viewModel!.Points)
            {
                foreach (var candidate in _viewports)
                {
                    if (Distance(pos, candidate.ToPixel(point)) <= HitRadius)
                    {
                        hit = point;
                        viewport = candidate;
                        return true;
                    }
                }
            }

            hit = null;
            viewport = null;
            return false;
        }

        private ProjectionViewport? ResolveViewport(Point pos)
        {
            foreach (var viewport in _viewports)
            {
                // Edges count as inside. The first pane in list order that contains the pixel is
                // returned.
                if (viewport.Contains(pos))
                    return viewport;
            }

            return null;
        }

        private static double Distance(Point a, Point b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        private static SolidColorBrush FrozenRgb(byte r, byte g, byte b) => FrozenArgb(255, r, g, b);

        private static SolidColorBrush FrozenArgb(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>One orthographic pane: maps its own axis pair onto a pixel rectangle.</summary>
        private sealed class ProjectionViewport
        {
            /// <summary>
            /// These fields stay zero until Place is called. Render calls Place right after
            /// construction, and only with a positive scale.
            /// </summary>
            private double _scale;
            private double _uMin;
            private double _uMax;
            private double _vMin;
            private double _vMax;

            public ProjectionViewport(Axis uAxis, Axis vAxis, string label, ObjectProjectionView? geometry)
            {
                UAxis = uAxis;
                VAxis = vAxis;
                Label = label;
                Geometry = geometry;
            }

            public Axis UAxis { get; }
            public Axis VAxis { get; }
            public string Label { get; }
            public ObjectProjectionView? Geometry { get; }
            public Point Origin { get; private set; }
            public Size Size { get; private set; }

            public void Place(Point origin, double scale, double uMin, double uMax, double vMin, double vMax)
            {
                Origin = origin;
                _scale = scale;
                _uMin = uMin;
                _uMax = uMax;
                _vMin = vMin;
                _vMax = vMax;
                // The pixel size is the object's range on each axis times the scale. It is used
                // both for the dashed frame and for Contains.
                Size = new Size((uMax - uMin) * scale, (vMax - vMin) * scale);
            }

            /// <summary>
            /// Example: with uMin=0 and scale 0.05, u=2000 maps to Origin.X+100. v=vMax maps to the
            /// top edge and v=vMin to the bottom edge.
            /// </summary>
            public Point ToPixel(double u, double v) => new(
                Origin.X + (u - _uMin) * _scale,
                Origin.Y + (_vMax - v) * _scale); // object up-axis runs against pixel-down

            /// <summary>
            /// A projected vertex already carries this pane's u and v, so no axis selection is
            /// needed.
            /// </summary>
            public Point ToPixel(ProjectedPoint projected) => ToPixel(projected.U, projected.V);

            /// <summary>
            /// A lifting point keeps all three coordinates, and only the two this pane shows are
            /// used.
            /// </summary>
            public Point ToPixel(LiftingPoint point) => ToPixel(AxisValue(point, UAxis), AxisValue(point, VAxis));

            public Point ToPixel(double x, double y, double z) => ToPixel(AxisValue(x, y, z, UAxis), AxisValue(x, y, z, VAxis));

            public bool Contains(Point pixel) =>
                pixel.X >= Origin.X && pixel.X <= Origin.X + Size.Width &&
                pixel.Y >= Origin.Y && pixel.Y <= Origin.Y + Size.Height;

            /// <summary>
            /// This is the inverse of ToPixel. Example: with scale 0.05, a pixel 100 px right of
            /// Origin gives u=uMin+2000 before clamping. A click above the frame clamps to vMax.
            /// </summary>
            public (double U, double V) FromPixel(Point pixel) => (
                MathUtils.Clamp(_uMin + (pixel.X - Origin.X) / _scale, _uMin, _uMax),
                MathUtils.Clamp(_vMax - (pixel.Y - Origin.Y) / _scale, _vMin, _vMax));

            /// <summary>
            /// Sets the two axes this pane shows and leaves the third untouched.
            /// </summary>
            public void ApplyAxes(ref double x, ref double y, ref double z, double u, double v)
            {
                // Because the pane's two axes differ, the two calls write two distinct coordinates
                // and leave the third as passed in.
                SetAxisValue(ref x, ref y, ref z, UAxis, u);
                SetAxisValue(ref x, ref y, ref z, VAxis, v);
            }

            private static double AxisValue(LiftingPoint point, Axis axis) => AxisValue(point.X, point.Y, point.Z, axis);

            /// <summary>
            /// The default arm covers Z, so any value other than X or Y reads the third coordinate.
            /// </summary>
            private static double AxisValue(double x, double y, double z, Axis axis) => axis switch
            {
                Axis.X => x,
                Axis.Y => y,
                _ => z
            };

            private static void SetAxisValue(ref double x, ref double y, ref double z, Axis axis, double value)
            {
                switch (axis)
                {
                    case Axis.X: x = value; break;
                    case Axis.Y: y = value; break;
                    default: z = value; break;
                }
            }
        }

        /// <summary>
        /// Names the object coordinate that each pane axis shows. It is also used to choose the
        /// min/max range read from the projection.
        /// </summary>
        private enum Axis
        {
            X,
            Y,
            Z
        }
    }
}
