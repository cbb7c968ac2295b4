// Stand-in for RhinoCommon (Rhino can't be had here): the geometry base class (transform,
// bounding boxes, user strings) and the small geometry kinds: points, text, text dots, hatches,
// clipping planes, details and block references.
using System.Collections.Specialized;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract partial class GeometryBase : IDisposable
    {
        private NameValueCollection _userStrings = new();

        public abstract ObjectType ObjectType { get; }
        /// <summary>
        /// Every geometry counts as valid here unless a subclass overrides this, whereas
        /// RhinoCommon asks the native object whether its data is valid.
        /// </summary>
        public virtual bool IsValid => true;

        /// <summary>A deep copy.</summary>
        public GeometryBase Duplicate()
        {
            var copy = DuplicateShallowCore();
            copy._userStrings = new NameValueCollection(_userStrings);
            return copy;
        }

        /// <summary>Copy of this geometry's own data (user data is copied by Duplicate).</summary>
        protected abstract GeometryBase DuplicateShallowCore();

        public abstract bool Transform(Transform xform);

        /// <summary>World-aligned bounding box.</summary>
        public virtual BoundingBox GetBoundingBox(bool accurate) => new(GetBoxPoints());

        /// <summary>Bounding box of the geometry after xform.</summary>
        public virtual BoundingBox GetBoundingBox(Transform xform) => new(GetBoxPoints().Select(p => xform * p));

        /// <summary>Points whose box is the geometry's box.</summary>
        internal abstract IEnumerable<Point3d> GetBoxPoints();

        public bool SetUserString(string key, string? value)
        {
            if (key == null) return false;
            if (string.IsNullOrEmpty(value)) _userStrings.Remove(key);
            else _userStrings[key] = value;
            return true;
        }

        public string? GetUserString(string key) => _userStrings[key];
        public NameValueCollection GetUserStrings() => new(_userStrings);

        /// <summary>
        /// Dispose does nothing in this stub; in RhinoCommon it releases the native geometry object
        /// behind the managed wrapper.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }

        public Point3d Location { get; set; }
        public override ObjectType ObjectType => ObjectType.Point;
        public override bool IsValid => Location.IsValid;

        protected override GeometryBase DuplicateShallowCore() => new Point(Location);

        public override bool Transform(Transform xform)
        {
            Location = xform * Location;
            return true;
        }

        internal override IEnumerable<Point3d> GetBoxPoints() => new[] { Location };
    }

    public enum TextJustification
    {
        None = 0,
        Left = 1,
        Center = 2,
        Right = 4,
        Bottom = 0x10000,
        Middle = 0x20000,
        Top = 0x40000,
        BottomLeft = Bottom | Left,
        BottomCenter = Bottom | Center,
        BottomRight = Bottom | Right,
        MiddleLeft = Middle | Left,
        MiddleCenter = Middle | Center,
        MiddleRight = Middle | Right,
        TopLeft = Top | Left,
        TopCenter = Top | Center,
        TopRight = Top | Right,
    }

    /// <summary>Annotations: text and dimensions.</summary>
    public abstract partial class AnnotationBase : GeometryBase
    {
        public string PlainText { get; set; } = string.Empty;
        public Plane Plane { get; set; } = Plane.WorldXY;
        public double TextHeight { get; set; } = 1.0;
        public Guid DimensionStyleId { get; set; }
        public override ObjectType ObjectType => ObjectType.Annotation;
    }

    /// <summary>Annotation text. Its extent is estimated: each character 0.6 x height wide, lines 1.2 x height apart.</summary>
    public partial class TextEntity : AnnotationBase
    {
        public TextEntity() { }

        public string Text
        {
            get => PlainText;
            set => PlainText = value;
        }
        public TextJustification Justification { get; set; } = TextJustification.BottomLeft;
        public bool DrawForward { get; set; }
        public bool TextIsWrapped { get; set; }
        public double FormatWidth { get; set; }

        protected override GeometryBase DuplicateShallowCore() => (TextEntity)MemberwiseClone();

        public override bool Transform(Transform xform)
        {
            var p = Plane;
            if (!p.Transform(xform))
                return false;
            Plane = p;
            return true;
        }

        /// <summary>Width and height of the text block in its plane (estimated).</summary>
        internal (double width, double height) EstimateExtent()
        {
            var lines = WrappedLines();
            var width = lines.Count == 0 ? 0 : lines.Max(l => l.Length) * 0.6 * TextHeight;
            var height = lines.Count == 0 ? 0 : (lines.Count - 1) * 1.2 * TextHeight + TextHeight;
            return (width, height);
        }

        private List<string> WrappedLines()
        {
            var result = new List<string>();
            var maxChars = TextIsWrapped && FormatWidth > 0 && TextHeight > 0 ? Math.Max(1, (int)(FormatWidth / (0.6 * TextHeight))) : int.MaxValue;
            foreach (var raw in (PlainText ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in raw.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (candidate.Length > maxChars && line.Length > 0)
                    {
                        result.Add(line);
                        line = word;
                    }
                    else
                        line = candidate;
                }
                result.Add(line);
            }
            return result;
        }

        internal override IEnumerable<Point3d> GetBoxPoints()
        {
            var (w, h) = EstimateExtent();
            var h0 = (Justification & TextJustification.Center) != 0 ? -w / 2 : (Justification & TextJustification.Right) != 0 ? -w : 0;
            var v0 = (Justification & TextJustification.Middle) != 0 ? -h / 2 : (Justification & TextJustification.Top) != 0 ? -h : 0;
            var pl = Plane;
            return new[] { pl.PointAt(h0, v0), pl.PointAt(h0 + w, v0), pl.PointAt(h0, v0 + h), pl.PointAt(h0 + w, v0 + h) };
        }
    }

    /// <summary>An angle dimension: its centre, the two points on its legs and where the arc runs.</summary>
    public partial class AngularDimension : AnnotationBase
    {
        private Point3d[] _points;

        private AngularDimension(Point3d[] points) { _points = points; }

        public static AngularDimension? Create(DimensionStyle dimStyle, Plane plane, Vector3d horizontal,
            Point3d centerpoint, Point3d defpoint1, Point3d defpoint2, Point3d dimlinepoint)
        {
            if (centerpoint.DistanceTo(defpoint1) <= 0 || centerpoint.DistanceTo(defpoint2) <= 0)
                return null;
            return new AngularDimension(new[] { centerpoint, defpoint1, defpoint2, dimlinepoint })
            {
                Plane = plane,
                DimensionStyleId = dimStyle?.Id ?? Guid.Empty,
                TextHeight = dimStyle?.TextHeight ?? 1.0,
            };
        }

        protected override GeometryBase DuplicateShallowCore() => new AngularDimension(_points.ToArray()) { Plane = Plane, TextHeight = TextHeight, DimensionStyleId = DimensionStyleId, PlainText = PlainText };

        public override bool Transform(Transform xform)
        {
            _points = _points.Select(p => xform * p).ToArray();
            var pl = Plane;
            pl.Transform(xform);
            Plane = pl;
            return true;
        }

        internal override IEnumerable<Point3d> GetBoxPoints() => _points;
    }

    public partial class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location)
        {
            Text = text;
            Point = location;
        }

        public string Text { get; set; }
        public string SecondaryText { get; set; } = string.Empty;
        public Point3d Point { get; set; }
        public int FontHeight { get; set; } = 14;
        public override ObjectType ObjectType => ObjectType.TextDot;

        protected override GeometryBase DuplicateShallowCore() => (TextDot)MemberwiseClone();

        public override bool Transform(Transform xform)
        {
            Point = xform * Point;
            return true;
        }

        internal override IEnumerable<Point3d> GetBoxPoints() => new[] { Point };
    }

    /// <summary>A hatch: its closed boundary curves (outer first) and pattern.</summary>
    public partial class Hatch : GeometryBase
    {
        private List<Curve> _loops = new();

        internal Hatch(IEnumerable<Curve> loops, int patternIndex)
        {
            _loops = loops.Select(c => c.DuplicateCurve()).ToList();
            PatternIndex = patternIndex;
        }

        internal int PatternIndex { get; set; }
        public override ObjectType ObjectType => ObjectType.Hatch;

        /// <summary>One hatch from closed planar curves: the largest is the outer boundary, the rest holes. Null when none is closed.</summary>
        public static Hatch[]? Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            // The rotation, scale and tolerance arguments are ignored here, planarity is not
            // checked, and every closed curve goes into a single hatch whose largest loop is the
            // outer boundary; RhinoCommon can return several hatches when the curves form separate
            // outer boundaries.
            var closed = curves?.Where(c => c != null && c.IsClosed).ToList();
            if (closed == null || closed.Count == 0)
                return null;
            var ordered = closed.OrderByDescending(c => AreaMassProperties.Compute(c)?.Area ?? 0).ToList();
            return new[] { new Hatch(ordered, hatchPatternIndex) };
        }

        internal Curve[] Get3dCurves(bool outer) =>
            (outer ? _loops.Take(1) : _loops.Skip(1)).Select(c => c.DuplicateCurve()).ToArray();

        protected override GeometryBase DuplicateShallowCore() => new Hatch(_loops, PatternIndex);

        public override bool Transform(Transform xform)
        {
            foreach (var c in _loops) c.Transform(xform);
            return true;
        }

        internal override IEnumerable<Point3d> GetBoxPoints() => _loops.SelectMany(c => c.GetBoxPoints());
    }

    public partial class ClippingPlaneSurface : GeometryBase
    {
        internal ClippingPlaneSurface(Plane plane, double uMagnitude, double vMagnitude)
        {
            Plane = plane;
            UMagnitude = uMagnitude;
            VMagnitude = vMagnitude;
        }

        public Plane Plane { get; set; }
        internal double UMagnitude { get; }
        internal double VMagnitude { get; }
        internal List<Guid> ViewportIds { get; private set; } = new();
        public override ObjectType ObjectType => ObjectType.ClipPlane;

        protected override GeometryBase DuplicateShallowCore()
        {
            var c = new ClippingPlaneSurface(Plane, UMagnitude, VMagnitude);
            c.ViewportIds = new List<Guid>(ViewportIds);
            return c;
        }

        public override bool Transform(Transform xform)
        {
            var p = Plane;
            if (!p.Transform(xform)) return false;
            Plane = p;
            return true;
        }

        internal override IEnumerable<Point3d> GetBoxPoints()
        {
            var p = Plane;
            return new[] { p.PointAt(-UMagnitude, -VMagnitude), p.PointAt(UMagnitude, -VMagnitude), p.PointAt(-UMagnitude, VMagnitude), p.PointAt(UMagnitude, VMagnitude) };
        }
    }

    /// <summary>A layout detail: a rectangle in page space with a projection and a page-to-model scale.</summary>
    public partial class DetailView : GeometryBase
    {
        private Point2d _corner0, _corner1;

        internal DetailView(Point2d corner0, Point2d corner1, bool parallel)
        {
            _corner0 = corner0;
            _corner1 = corner1;
            IsParallelProjection = parallel;
        }

        public bool IsParallelProjection { get; internal set; }
        public bool IsPerspectiveProjection => !IsParallelProjection;
        internal double PageToModelRatio { get; private set; } = 1.0;
        public override ObjectType ObjectType => ObjectType.Detail;

        /// <summary>Sets how many model units one page unit shows (parallel projection only).</summary>
        public bool SetScale(double modelLength, UnitSystem modelUnits, double pageLength, UnitSystem pageUnits)
        {
            if (!IsParallelProjection || modelLength <= 0 || pageLength <= 0)
                return false;
            var ratio = (pageLength * RhinoMath.UnitScale(pageUnits, UnitSystem.Millimeters)) /
                        (modelLength * RhinoMath.UnitScale(modelUnits, UnitSystem.Millimeters));
            if (Math.Abs(ratio - PageToModelRatio) < 1e-12)
                return false;
            PageToModelRatio = ratio;
            return true;
        }

        internal Point2d Corner0 => _corner0;
        internal Point2d Corner1 => _corner1;
        internal void SetRatio(double ratio) => PageToModelRatio = ratio;

        protected override GeometryBase DuplicateShallowCore() => (DetailView)MemberwiseClone();

        public override bool Transform(Transform xform)
        {
            var a = xform * new Point3d(_corner0.X, _corner0.Y, 0);
            var b = xform * new Point3d(_corner1.X, _corner1.Y, 0);
            _corner0 = new Point2d(a.X, a.Y);
            _corner1 = new Point2d(b.X, b.Y);
            return true;
        }

        internal override IEnumerable<Point3d> GetBoxPoints() =>
            new[] { new Point3d(_corner0.X, _corner0.Y, 0), new Point3d(_corner1.X, _corner1.Y, 0) };
    }

    /// <summary>A block reference: the definition id and the transform placing the block in world.</summary>
    public partial class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }
        public override ObjectType ObjectType => ObjectType.InstanceReference;

        internal InstanceDefinition? Definition
        {
            get => _definition ?? InstanceDefinition.Lookup(ParentIdefId);
            set => _definition = value;
        }
        private InstanceDefinition? _definition;

        protected override GeometryBase DuplicateShallowCore() => new InstanceReferenceGeometry(ParentIdefId, Xform) { _definition = _definition };

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        /// <summary>The definition geometry's box moved by the instance transform (nested blocks included).</summary>
        public override BoundingBox GetBoundingBox(bool accurate) => GetBoundingBox(Geometry.Transform.Identity);

        public override BoundingBox GetBoundingBox(Transform xform)
        {
            var box = BoundingBox.Empty;
            var def = Definition;
            if (def == null)
                return box;
            var placed = xform * Xform;
            foreach (var o in def.GetObjects())
                box.Union(o.Geometry.GetBoundingBox(placed));
            return box;
        }

        internal override IEnumerable<Point3d> GetBoxPoints()
        {
            var box = GetBoundingBox(true);
            return box.IsValid ? box.GetCorners() : Array.Empty<Point3d>();
        }
    }
}
