// Stand-in for RhinoCommon (Rhino can't be had here): curves held as point chains. Lines and
// polylines are exact; arcs and circles are sampled; a NURBS curve is its point chain (an
// interpolated curve passes through its points as a polyline). Lengths, closure, planarity,
// projection and areas are computed for real on those points.
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract partial class Curve : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Curve;

        /// <summary>The curve as a chain of points (exact for lines and polylines).</summary>
        internal abstract Point3d[] GetPoints();

        public abstract Interval Domain { get; }

        public abstract Point3d PointAt(double t);

        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);

        public override bool IsValid => GetPoints().Length >= 2;

        public virtual bool IsClosed
        {
            get
            {
                var p = GetPoints();
                return p.Length >= 3 && p[0].DistanceTo(p[p.Length - 1]) <= RhinoMath.SqrtEpsilon * Math.Max(1.0, p[0].DistanceTo(Point3d.Origin));
            }
        }

        internal bool IsPolyline() => this is LineCurve || this is PolylineCurve || this is NurbsCurve;

        internal double GetLength()
        {
            var p = GetPoints();
            var length = 0.0;
            for (var i = 1; i < p.Length; i++)
                length += p[i - 1].DistanceTo(p[i]);
            return length;
        }

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);

        public bool IsLinear(double tolerance)
        {
            var p = GetPoints();
            if (p.Length < 2) return false;
            var line = new Line(p[0], p[p.Length - 1]);
            if (!line.IsValid) return false;
            return p.All(x => line.DistanceTo(x, false) <= Math.Max(tolerance, RhinoMath.ZeroTolerance));
        }

        /// <summary>The plane through the points (Newell normal), when all points lie on it within tolerance.</summary>
        internal bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.WorldXY;
            var p = GetPoints();
            if (p.Length < 3) return false;
            var n = Vector3d.Zero;
            var c = Point3d.Origin;
            for (var i = 0; i < p.Length; i++)
            {
                var a = p[i];
                var b = p[(i + 1) % p.Length];
                n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
                c += (Vector3d)a;
            }
            c /= p.Length;
            if (!n.Unitize()) return false;
            plane = new Plane(c, n);
            var pl = plane;
            var tol = Math.Max(tolerance, 1e-9);
            return p.All(x => Math.Abs(pl.DistanceTo(x)) <= tol);
        }

        public bool TryGetPolyline(out Polyline polyline)
        {
            // Every NurbsCurve counts as a polyline in this stub, including the circles built by
            // FromCircle. In RhinoCommon, a NURBS curve gives true only when it is shaped as a
            // polyline, so a circle gives false.
            if (IsPolyline())
            {
                polyline = new Polyline(GetPoints());
                return true;
            }
            polyline = null!;
            return false;
        }

        public virtual bool TryGetCircle(out Circle circle)
        {
            circle = default;
            return false;
        }

        internal Point3d PointAtNormalizedLength(double length)
        {
            var p = GetPoints();
            var total = GetLength();
            var target = Math.Max(0, Math.Min(1, length)) * total;
            for (var i = 1; i < p.Length; i++)
            {
                var seg = p[i - 1].DistanceTo(p[i]);
                if (target <= seg || i == p.Length - 1)
                    return seg <= 0 ? p[i] : p[i - 1] + (p[i] - p[i - 1]) * Math.Min(1, target / seg);
                target -= seg;
            }
            return p.Length > 0 ? p[0] : Point3d.Unset;
        }

        public Curve DuplicateCurve() => (Curve)Duplicate();

        /// <summary>The curve flattened onto the plane (each point projected along the plane normal).</summary>
        public static Curve? ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null || !plane.IsValid) return null;
            var copy = curve.DuplicateCurve();
            var n = plane.ZAxis;
            n.Unitize();
            var project = Geometry.Transform.Identity;
            project.M00 = 1 - n.X * n.X; project.M01 = -n.X * n.Y; project.M02 = -n.X * n.Z;
            project.M10 = -n.Y * n.X; project.M11 = 1 - n.Y * n.Y; project.M12 = -n.Y * n.Z;
            project.M20 = -n.Z * n.X; project.M21 = -n.Z * n.Y; project.M22 = 1 - n.Z * n.Z;
            var d = (Vector3d)plane.Origin * n;
            project.M03 = d * n.X; project.M13 = d * n.Y; project.M23 = d * n.Z;
            return copy.Transform(project) ? copy : null;
        }

        /// <summary>A curve through the points (a polyline through them here).</summary>
        public static Curve? CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        {
            // degree is ignored in this stub; RhinoCommon fits a smooth curve of that degree
            // through the points.
            var list = points?.ToList();
            if (list == null || list.Count < 2) return null;
            return new NurbsCurve(list);
        }

        internal override IEnumerable<Point3d> GetBoxPoints() => GetPoints();
    }

    public partial class LineCurve : Curve
    {
        public LineCurve(Line line) { Line = line; }
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }

        public Line Line { get; set; }
        public override Interval Domain => new(0, Line.Length);
        public override bool IsClosed => false;

        public override Point3d PointAt(double t)
        {
            var len = Line.Length;
            return len <= 0 ? Line.From : Line.PointAt(t / len);
        }

        internal override Point3d[] GetPoints() => new[] { Line.From, Line.To };

        protected override GeometryBase DuplicateShallowCore() => new LineCurve(Line);

        public override bool Transform(Transform xform)
        {
            var l = Line;
            l.Transform(xform);
            Line = l;
            return true;
        }
    }

    public partial class PolylineCurve : Curve
    {
        private List<Point3d> _points;

        public PolylineCurve() { _points = new List<Point3d>(); }
        public PolylineCurve(IEnumerable<Point3d> points) { _points = points?.ToList() ?? new List<Point3d>(); }

        public override Interval Domain => new(0, Math.Max(0, _points.Count - 1));

        public override Point3d PointAt(double t) => ChainPointAt(_points, t);

        internal static Point3d ChainPointAt(IList<Point3d> points, double t)
        {
            if (points.Count == 0) return Point3d.Unset;
            if (points.Count == 1) return points[0];
            var i = (int)Math.Floor(Math.Max(0, Math.Min(points.Count - 1, t)));
            if (i >= points.Count - 1) return points[points.Count - 1];
            var s = t - i;
            return points[i] + (points[i + 1] - points[i]) * s;
        }

        internal override Point3d[] GetPoints() => _points.ToArray();

        protected override GeometryBase DuplicateShallowCore() => new PolylineCurve(_points);

        public override bool Transform(Transform xform)
        {
            for (var i = 0; i < _points.Count; i++) _points[i] = xform * _points[i];
            return true;
        }
    }

    /// <summary>A NURBS curve held as its point chain.</summary>
    public partial class NurbsCurve : Curve
    {
        private List<Point3d> _points;

        internal NurbsCurve(IEnumerable<Point3d> points) { _points = points.ToList(); }

        public override Interval Domain => new(0, Math.Max(0, _points.Count - 1));
        public override Point3d PointAt(double t) => PolylineCurve.ChainPointAt(_points, t);

        internal Circle? SourceCircle { get; set; }

        public override bool TryGetCircle(out Circle circle)
        {
            // Only a curve made by FromCircle reports a circle in this stub; RhinoCommon tests the
            // curve's actual shape, so any circular NURBS curve would report one.
            circle = SourceCircle ?? default;
            return SourceCircle.HasValue;
        }

        internal override Point3d[] GetPoints() => _points.ToArray();

        protected override GeometryBase DuplicateShallowCore() => new NurbsCurve(_points) { SourceCircle = SourceCircle };

        public override bool Transform(Transform xform)
        {
            for (var i = 0; i < _points.Count; i++) _points[i] = xform * _points[i];
            if (SourceCircle.HasValue)
            {
                var c = SourceCircle.Value;
                var pl = c.Plane;
                var edge = xform * c.PointAt(0);
                pl.Transform(xform);
                SourceCircle = new Circle(pl, pl.Origin.DistanceTo(edge));
            }
            return true;
        }

        /// <summary>A closed chain of segments around the circle.</summary>
        internal static NurbsCurve FromCircle(Circle circle)
        {
            var pts = new List<Point3d>();
            for (var i = 0; i <= CircleSegments; i++)
                pts.Add(circle.PointAt(2 * Math.PI * i / CircleSegments));
            pts[pts.Count - 1] = pts[0];
            return new NurbsCurve(pts) { SourceCircle = circle };
        }

        internal const int CircleSegments = 64;
    }

    public partial class ArcCurve : Curve
    {
        internal ArcCurve(Arc arc) { Arc = arc; }
        
        internal Arc Arc { get; private set; }
        public override Interval Domain => Arc.AngleDomain;
        public override Point3d PointAt(double t) => Arc.PointAt(t);

        internal override Point3d[] GetPoints()
        {
            var n = Math.Max(2, (int)Math.Ceiling(Math.Abs(Arc.Angle) / (2 * Math.PI) * NurbsCurve.CircleSegments));
            var d = Arc.AngleDomain;
            var pts = Enumerable.Range(0, n + 1).Select(i => Arc.PointAt(d.ParameterAt(i / (double)n))).ToArray();
            if (Math.Abs(Math.Abs(Arc.Angle) - 2 * Math.PI) < 1e-12) pts[n] = pts[0];
            return pts;
        }

        /// <summary>A full turn is a circle (as a circle read back from a file is).</summary>
        public override bool TryGetCircle(out Circle circle)
        {
            circle = new Circle(Arc.Plane, Arc.Radius);
            return Math.Abs(Math.Abs(Arc.Angle) - 2 * Math.PI) < 1e-12;
        }

        protected override GeometryBase DuplicateShallowCore() => new ArcCurve(Arc);

        public override bool Transform(Transform xform)
        {
            var a = Arc;
            var edge = xform * a.PointAt(0);
            var pl = a.Plane;
            pl.Transform(xform);
            a.Plane = pl;
            a.Radius = pl.Origin.DistanceTo(edge);
            Arc = a;
            return true;
        }
    }
}
