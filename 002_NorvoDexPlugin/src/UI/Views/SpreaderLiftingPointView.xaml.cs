/*
 * Draws a side view of a spreader on a WPF canvas: the outline, lifting-point markers, wires from
 * two selected top points to an apex with the apex angle, and horizontal dimensions. A click near
 * a marker becomes a selection on the view model. Every redraw goes through Render, which clears
 * the canvas and fits the projection's bounding box inside the padding. Render also stores the
 * scale and origin that ToPixel uses for all later drawing. DrawMarkers records the pixel position
 * of each marker, and mouse-down hit testing reads those positions back, so clicks always match
 * the last render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using NorvoDex.Plugin.UI.ViewModels;

namespace NorvoDex.Plugin.UI.Views;

public partial class SpreaderLiftingPointView : UserControl
{
    // Frozen shared brushes (drawing only uses these; no per-call allocs, and none are
    // mutated, so freezing is safe).
    private static readonly Brush GeometryBrush = FrozenRgb(0x96, 0xB9, 0xE1);
    private static readonly Brush WireBrush = FrozenRgb(0xEB, 0xEB, 0xEB);
    private static readonly Brush SelectedStroke = FrozenRgb(0xFF, 0xAA, 0x28);
    private static readonly Brush SelectedFill = FrozenArgb(0x78, 0xFF, 0xAA, 0x28);
    private static readonly Brush NormalStroke = FrozenRgb(0xEB, 0xEB, 0xEB);
    private static readonly Brush NormalFill = FrozenArgb(0x3C, 0xEB, 0xEB, 0xEB);
    private static readonly Brush HookFill = FrozenArgb(0x5A, 0xEB, 0xEB, 0xEB);
    private static readonly Brush DimBrush = FrozenRgb(0x5A, 0xC8, 0xFF);
    private static readonly Brush AngleBrush = FrozenRgb(0x78, 0xE6, 0x78);
    private static readonly Brush MessageBrush = FrozenRgb(0xB4, 0xB4, 0xB4);

    private SpreaderLiftingPointViewModel? _viewModel;
    /// <summary>
    /// Pixel centres of the markers from the last render, paired with their points. Render clears
    /// this list first and OnCanvasMouseDown reads it for hit testing.
    /// </summary>
    private readonly List<(SpreaderLiftingPoint Point, Point Pixel)> _markerPixels = new();
    /// <summary>
    /// Pixels per millimetre. Render sets it, and ToPixel and every draw method after it depend on
    /// it.
    /// </summary>
    private double _scale;
    /// <summary>
    /// Bounds of the drawn extent in projection millimetres. _vMax may be raised to the apex height
    /// so the apex stays in view.
    /// </summary>
    private double _uMin, _vMin, _vMax;
    private Point _origin;

    /// <summary>
    /// Blank margin in pixels kept on every side, so the fitted drawing gets the canvas size minus
    /// 96 in each direction.
    /// </summary>
    private const double Pad = 48;
    private const double MarkerRadius = 7;
    private const double CandidateRadius = 5;
    /// <summary>
    /// A click within this many pixels of a marker centre selects it. DrawAngleArc also uses it as
    /// the angle label's left offset and font size.
    /// </summary>
    private const double HitRadius = 12;
    private const double ArcRadius = 30;

    public SpreaderLiftingPointView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Unsubscribing on unload stops the view model's event from keeping a reference to this
        // view's Render.
        Unloaded += (_, _) => Detach();
        Loaded += (_, _) =>
        {
            // Detach first so a Loaded without a prior Unloaded does not subscribe twice.
            Detach();
            if (_viewModel != null)
                _viewModel.RenderInvalidated += Render;
            Render();
        };
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach runs while _viewModel still holds the old context, so the handler is removed from
        // the old view model and not the new one.
        Detach();
        // Any other DataContext type leaves _viewModel null, and Render then only clears the
        // canvas.
        _viewModel = e.NewValue as SpreaderLiftingPointViewModel;
        if (_viewModel != null)
            _viewModel.RenderInvalidated += Render;
        Render();
    }

    private void Detach()
    {
        // With a standard event, removing a handler that is not attached has no effect, so Detach
        // can run before every subscribe.
        if (_viewModel != null)
            _viewModel.RenderInvalidated -= Render;
    }

    private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e) => Render();

    private void Render()
    {
        var canvas = DrawingCanvas;
        if (canvas == null) return;
        // Clearing happens before any early return, so a stale drawing and stale hit targets never
        // outlive a failed render.
        canvas.Children.Clear();
        _markerPixels.Clear();

        var geom = _viewModel?.Projection;
        if (geom == null) return;

        var w = canvas.ActualWidth;
        var h = canvas.ActualHeight;
        // ActualWidth and ActualHeight are 0 before layout, so nothing is drawn until the canvas
        // has a real size.
        if (w <= 1 || h <= 1) return;

        if (geom.LengthMm <= 0 || geom.HeightMm <= 0)
        {
            AddCenteredMessage(canvas, w, h, "Spreader has no geometry to draw.");
            return;
        }

        _uMin = geom.MinXMm;
        var uMax = geom.MaxXMm;
        _vMin = geom.MinZMm;
        _vMax = geom.MaxZMm;
        // Include the apex in the vertical extent so taller side apex hooks stay inside the drawing.
        if (_viewModel!.HasApex && _viewModel.ApexZMm > _vMax)
            _vMax = _viewModel.ApexZMm;

        var du = uMax - _uMin;
        var dv = _vMax - _vMin;
        if (du <= 0 || dv <= 0) return;

        // Uses the smaller of the two axis scales so the whole extent fits. For example, an
        // 800x400 canvas with du = 12000 and dv = 2500 gives min(704/12000, 304/2500) = 0.0587
        // px/mm. The width fills at 704 px, the height is 146.7 px, and the origin lands at (48,
        // 126.7).
        _scale = Math.Min((w - 2 * Pad) / du, (h - 2 * Pad) / dv);
        // Happens when the canvas is no larger than twice the padding in one direction.
        if (_scale <= 0) return;

        var drawnW = du * _scale;
        var drawnH = dv * _scale;
        _origin = new Point((w - drawnW) / 2, (h - drawnH) / 2);

        // Later canvas children paint on top, so the outline sits under the wires, markers and
        // dimension lines.
        DrawOutline(canvas, geom.Side);
        DrawApexAndWires(canvas);
        DrawMarkers(canvas);
        DrawDimensions(canvas);
    }

    /// <summary>
    /// U grows right from _uMin. V is flipped because screen Y grows down, so v = _vMax maps to
    /// _origin.Y and v = _vMin maps to _origin.Y + dv * _scale.
    /// </summary>
    private Point ToPixel(double u, double v) =>
        new(_origin.X + (u - _uMin) * _scale, _origin.Y + (_vMax - v) * _scale);

    // -- Outline --------------------------------------------------------------

    private void DrawOutline(Canvas canvas, ObjectProjectionView geometry)
    {
        if (geometry == null || geometry.Polylines.Count == 0) return;

        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            foreach (var polyline in geometry.Polylines)
            {
                // A polyline with fewer than two points has no segment to stroke.
                if (polyline.Count < 2) continue;
                // Not filled and not closed, so each polyline draws as an open stroke.
                ctx.BeginFigure(ToPixel(polyline[0].U, polyline[0].V), false, false);
                var points = new List<Point>(polyline.Count - 1);
                for (int i = 1; i < polyline.Count; i++)
                    points.Add(ToPixel(polyline[i].U, polyline[i].V));
                ctx.PolyLineTo(points, isStroked: true, isSmoothJoin: false);
            }
        }
        sg.Freeze();

        canvas.Children.Add(new Path
        {
            Data = sg,
            Stroke = GeometryBrush,
            StrokeThickness = 1.0,
            StrokeLineJoin = PenLineJoin.Round
        });
    }

    // -- Apex + wires ---------------------------------------------------------

    private void DrawApexAndWires(Canvas canvas)
    {
        if (_viewModel == null || !_viewModel.HasApex) return;

        // Wires are drawn only when exactly two top points are selected. Sorting by X makes a the
        // left point and b the right one.
        var selectedTops = _viewModel.FixedPoints.Where(p => p.IsTop && _viewModel.IsSelected(p)).OrderBy(p => p.XMm).ToList();
        if (selectedTops.Count != 2) return;

        var apex = ToPixel(_viewModel.ApexXMm, _viewModel.ApexZMm);
        var a = ToPixel(selectedTops[0].XMm, _viewModel.ZForMm(selectedTops[0]));
        var b = ToPixel(selectedTops[1].XMm, _viewModel.ZForMm(selectedTops[1]));

        canvas.Children.Add(MakeLine(apex.X, apex.Y, a.X, a.Y, WireBrush, 1.4));
        canvas.Children.Add(MakeLine(apex.X, apex.Y, b.X, b.Y, WireBrush, 1.4));
        // The label shows the view model's angle and is not measured from the drawn pixels.
        DrawAngleArc(canvas, apex, a, b, _viewModel.ApexAngleDeg);

        // Small hook circle at the apex so the point reads as a connector.
        var hook = new Ellipse { Width = 8, Height = 8, Stroke = WireBrush, StrokeThickness = 1.4, Fill = HookFill };
        Canvas.SetLeft(hook, apex.X - 4);
        Canvas.SetTop(hook, apex.Y - 4);
        canvas.Children.Add(hook);
    }

    private static void DrawAngleArc(Canvas canvas, Point apex, Point a, Point b, double angleDeg)
    {
        // Unit directions from the apex let the arc ends sit ArcRadius pixels along each wire,
        // whatever the wire length.
        var dirA = Normalize(a - apex);
        var dirB = Normalize(b - apex);
        var arcStart = new Point(apex.X + dirA.X * ArcRadius, apex.Y + dirA.Y * ArcRadius);
        var arcEnd = new Point(apex.X + dirB.X * ArcRadius, apex.Y + dirB.Y * ArcRadius);

        // Pixel 2D cross (screen coords have Y down) decides which way the arc sweeps from
        // dirA to dirB.
        double cross = dirA.X * dirB.Y - dirA.Y * dirB.X;
        var figure = new PathFigure { StartPoint = arcStart, IsClosed = false };
        // A small arc plus the sweep direction from the cross sign always draws the short arc
        // between the two wires.
        figure.Segments.Add(new ArcSegment(
            arcEnd,
            new Size(ArcRadius, ArcRadius),
            rotationAngle: 0,
            isLargeArc: false,
            sweepDirection: cross < 0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise,
            isStroked: true));
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        canvas.Children.Add(new Path { Data = geometry, Stroke = AngleBrush, StrokeThickness = 1.4 });

        // The label sits 15 px below the apex. "0.#" drops a zero decimal, so 62.0 shows "62" and
        // 62.44 shows "62.4".
        AddText(canvas, apex.X - HitRadius, apex.Y + 15, angleDeg.ToString("0.#", CultureInfo.InvariantCulture) + "°", AngleBrush, HitRadius, bold: true);
    }

    // -- Markers --------------------------------------------------------------

    private void DrawMarkers(Canvas canvas)
    {
        foreach (var pt in _viewModel!.FixedPoints)
        {
            var pixel = ToPixel(pt.XMm, _viewModel.ZForMm(pt));
            // The order here follows FixedPoints, and the first match wins in OnCanvasMouseDown,
            // which settles overlapping hit areas.
            _markerPixels.Add((pt, pixel));

            if (_viewModel.IsSelected(pt))
            {
                var ring = new Ellipse { Width = MarkerRadius * 2, Height = MarkerRadius * 2, Stroke = SelectedStroke, StrokeThickness = 2.2, Fill = SelectedFill };
                Canvas.SetLeft(ring, pixel.X - MarkerRadius);
                Canvas.SetTop(ring, pixel.Y - MarkerRadius);
                canvas.Children.Add(ring);
                // The label is T or B plus the index, so top point 3 reads "T3".
                AddText(canvas, pixel.X + MarkerRadius + 1, pixel.Y - MarkerRadius - 2, (pt.IsTop ? "T" : "B") + pt.Index, SelectedStroke, 11, bold: true);
            }
            else
            {
                var small = new Ellipse { Width = CandidateRadius * 2, Height = CandidateRadius * 2, Stroke = NormalStroke, StrokeThickness = 1.2, Fill = NormalFill };
                Canvas.SetLeft(small, pixel.X - CandidateRadius);
                Canvas.SetTop(small, pixel.Y - CandidateRadius);
                canvas.Children.Add(small);
            }
        }
    }

    // -- Dimensions -----------------------------------------------------------

    private void DrawDimensions(Canvas canvas)
    {
        var geom = _viewModel!.Projection;

        var o = ToPixel(geom.MinXMm, geom.MinZMm);
        var d = ToPixel(geom.MaxXMm, geom.MinZMm);
        // The overall length goes along the bottom edge, 28 px below it.
        DrawHorizontalDim(canvas, o, d, geom.LengthMm, offset: 28);

        var topPair = SelectedPair(isTop: true);
        if (topPair.Count == 2)
        {
            var a = ToPixel(topPair[0].XMm, _viewModel.ZForMm(topPair[0]));
            var b = ToPixel(topPair[1].XMm, _viewModel.ZForMm(topPair[1]));
            // The top pair's spacing is drawn 20 px above the higher of the two points.
            DrawHorizontalDim(canvas, a, b, Math.Abs(topPair[1].XMm - topPair[0].XMm), offset: -20);

            if (_viewModel.HasApex)
            {
                var apex = ToPixel(_viewModel.ApexXMm, _viewModel.ApexZMm);
                var mid = new Point((apex.X + b.X) / 2, (apex.Y + b.Y) / 2);
                // The wire length label sits at the midpoint of the apex to right-hand top wire. A
                // missing value shows as 0.0.
                AddText(canvas, mid.X + 6, mid.Y - 6, StringUtils.FormatDouble(_viewModel.TopWireLength.Value ?? 0, "0.0"), WireBrush, 11, bold: false);
            }
        }

        var bottomPair = SelectedPair(isTop: false);
        if (bottomPair.Count == 2)
        {
            var a = ToPixel(bottomPair[0].XMm, _viewModel.ZForMm(bottomPair[0]));
            var b = ToPixel(bottomPair[1].XMm, _viewModel.ZForMm(bottomPair[1]));
            // The bottom pair's spacing is drawn 14 px below the lower point.
            DrawHorizontalDim(canvas, a, b, Math.Abs(bottomPair[1].XMm - bottomPair[0].XMm), offset: 14);
        }
    }

    /// <summary>
    /// Uses the same filter and X ordering as DrawApexAndWires. Callers act only when the result
    /// has exactly two points.
    /// </summary>
    private List<SpreaderLiftingPoint> SelectedPair(bool isTop)
        => _viewModel!.FixedPoints.Where(p => p.IsTop == isTop && _viewModel.IsSelected(p)).OrderBy(p => p.XMm).ToList();

    private static void DrawHorizontalDim(Canvas canvas, Point p1, Point p2, double valueMm, double offset)
    {
        // A positive offset places the line below the lower endpoint, and a negative one places it
        // above the higher endpoint. For example, Y = 200 and 180 with offset -20 put the line at
        // 160.
        var dimY = (offset >= 0 ? Math.Max(p1.Y, p2.Y) : Math.Min(p1.Y, p2.Y)) + offset;
        var d1 = new Point(p1.X, dimY);
        var d2 = new Point(p2.X, dimY);
        canvas.Children.Add(MakeLine(d1.X, d1.Y, d2.X, d2.Y, DimBrush, 1.0));
        // Extension lines run from each measured point to the dimension line.
        canvas.Children.Add(MakeLine(p1.X, p1.Y, d1.X, d1.Y, DimBrush, 0.6));
        canvas.Children.Add(MakeLine(p2.X, p2.Y, d2.X, d2.Y, DimBrush, 0.6));
        // The value text is shifted 16 px left of the midpoint and 14 px above the line to sit
        // roughly centred over it.
        AddText(canvas, (d1.X + d2.X) / 2 - 16, dimY - 14, StringUtils.FormatDouble(valueMm, "0.0"), DimBrush, 11);
    }

    private static void AddCenteredMessage(Canvas canvas, double w, double h, string message)
    {
        // The width is kept at least 120 px so the message can still wrap on a narrow canvas.
        var text = new TextBlock { Text = message, Foreground = MessageBrush, FontSize = 13, TextWrapping = TextWrapping.Wrap, Width = Math.Max(120, w - 40), TextAlignment = TextAlignment.Center };
        Canvas.SetLeft(text, 20);
        Canvas.SetTop(text, h / 2 - 10);
        canvas.Children.Add(text);
    }

    // -- Click selection ------------------------------------------------------

    private void OnCanvasMouseDown(object sender, MouseButtonEventArgs e)
    {
        // An empty marker list means the last render drew nothing that could be clicked.
        if (_viewModel == null || _markerPixels.Count == 0) return;
        var pos = e.GetPosition(DrawingCanvas);

        foreach (var (point, pixel) in _markerPixels)
        {
            // Uses a circular hit area of HitRadius pixels around each marker centre.
            if (Distance(pos, pixel) <= HitRadius)
            {
                _viewModel.SelectPoint(point);
                return;
            }
        }
    }

    // -- Helpers --------------------------------------------------------------

    private static double Distance(Point a, Point b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static Vector Normalize(Vector v)
    {
        var length = v.Length;
        // A zero vector is returned unchanged to avoid dividing by zero. If a point coincides with
        // the apex, its arc end falls on the apex.
        return length > 0 ? new Vector(v.X / length, v.Y / length) : v;
    }

    private static Line MakeLine(double x1, double y1, double x2, double y2, Brush brush, double thickness)
        => new() { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = thickness };

    private static void AddText(Canvas canvas, double x, double y, string text, Brush brush, double fontSize, bool bold = false)
    {
        var tb = new TextBlock { Text = text, Foreground = brush, FontSize = fontSize, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        Canvas.SetLeft(tb, x);
        Canvas.SetTop(tb, y);
        canvas.Children.Add(tb);
    }

    private static SolidColorBrush FrozenRgb(byte r, byte g, byte b) => FrozenArgb(0xFF, r, g, b);

    /// <summary>
    /// Frozen brushes cannot change, so a single static instance can be shared by every view
    /// instance and across threads.
    /// </summary>
    private static SolidColorBrush FrozenArgb(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}
