// Stand-in for RhinoCommon (Rhino can't be had here): boundary representations held as planar
// polygon faces. Boxes and cylinders (64-sided) are built for real, with bounding boxes, edges and
// mass properties (volume by the divergence theorem; a cylinder keeps its exact volume). Lofts and
// booleans need Rhino's engine: a loft joins its section curves with ruled faces, and a boolean
// difference is the first solid with the others' faces turned inward (right when they lie inside).
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public partial class Brep : GeometryBase
    {
        private List<Point3d[]> _faces = new();
        /// <summary>Exact volume for shapes whose faces only approximate them (cylinders); null = from the faces.</summary>
        private double? _exactVolume;

        internal Brep(IEnumerable<Point3d[]> faces, double? exactVolume = null)
        {
            _faces = faces.Select(f => f.ToArray()).ToList();
            _exactVolume = exactVolume;
        }

        public override ObjectType ObjectType => ObjectType.Brep;
        /// <summary>
        /// Any face at all makes the brep valid in this stub, while RhinoCommon's Brep.IsValid runs
        /// a full check of the brep's topology and geometry.
        /// </summary>
        public override bool IsValid => _faces.Count > 0;

        internal IReadOnlyList<Point3d[]> FacePolygons => _faces;
        internal double? ExactVolume => _exactVolume;

        public BrepFaceList Faces => new(_faces.Select(f => new BrepFace(f)).ToList());
        public BrepEdgeList Edges => new(ComputeEdges().Select(e => new BrepEdge(e)).ToList());

        public Curve[] DuplicateEdgeCurves() => ComputeEdges().Select(e => (Curve)new LineCurve(e.Item1, e.Item2)).ToArray();

        private List<(Point3d, Point3d)> ComputeEdges()
        {
            var seen = new HashSet<(Point3d, Point3d)>();
            var edges = new List<(Point3d, Point3d)>();
            foreach (var f in _faces)
                for (var i = 0; i < f.Length; i++)
                {
                    var a = f[i];
                    var b = f[(i + 1) % f.Length];
                    if (a == b) continue;
                    if (seen.Add(EdgeKey(a, b)))
                        edges.Add((a, b));
                }
            return edges;
        }

        private static (Point3d, Point3d) EdgeKey(Point3d a, Point3d b) => a.CompareTo(b) <= 0 ? (a, b) : (b, a);

        // ---- makers -----------------------------------------------------------------------

        public static Brep? CreateFromBox(Box box) => box.IsValid ? CreateFromBox(box.GetCorners()) : null;

        /// <summary>From the 8 corners: bottom 0-3 counter-clockwise, then top 4-7 above them.</summary>
        public static Brep? CreateFromBox(IEnumerable<Point3d> corners)
        {
            var c = corners?.ToArray();
            if (c == null || c.Length != 8) return null;
            var brep = new Brep(new[]
            {
                new[] { c[0], c[3], c[2], c[1] },
                new[] { c[4], c[5], c[6], c[7] },
                new[] { c[0], c[1], c[5], c[4] },
                new[] { c[1], c[2], c[6], c[5] },
                new[] { c[2], c[3], c[7], c[6] },
                new[] { c[3], c[0], c[4], c[7] },
            });
            // Corners given in the other turning order give an inward-facing box: flip it.
            if (VolumeMassProperties.SignedVolume(brep._faces) < 0)
                brep._faces = brep._faces.Select(f => Enumerable.Reverse(f).ToArray()).ToList();
            return brep;
        }

        /// <summary>Planar faces from closed planar curves (each curve gives one face).</summary>
        public static Brep[]? CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            // Each closed planar curve becomes its own separate face in this stub; RhinoCommon
            // instead makes a loop that lies inside another into a hole in that face.
            var faces = new List<Brep>();
            foreach (var c in inputLoops ?? Array.Empty<Curve>())
            {
                if (c == null || !c.IsClosed || !c.TryGetPlane(out _, Math.Max(tolerance, 1e-6)))
                    continue;
                var pts = c.GetPoints();
                faces.Add(new Brep(new[] { pts.Take(pts.Length - 1).ToArray() }));
            }
            return faces.Count == 0 ? null : faces.ToArray();
        }

        public static Brep[]? CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

        /// <summary>Ruled faces between consecutive sections (all resampled to one point count); closed sections get end caps.</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            // start, end, loftType and closed are not used in this stub. RhinoCommon honours them:
            // closed wraps the loft from the last section back to the first, and loftType changes
            // the surface built between sections.
            var sections = curves?.Where(c => c != null).ToList() ?? new List<Curve>();
            if (sections.Count < 2)
                return Array.Empty<Brep>();
            var isClosed = sections.All(c => c.IsClosed);
            var n = sections.Max(c => c.GetPoints().Length);
            var rings = sections.Select(c => Resample(c, n, isClosed)).ToList();
            var faces = new List<Point3d[]>();
            for (var s = 0; s + 1 < rings.Count; s++)
            {
                var a = rings[s];
                var b = rings[s + 1];
                var count = isClosed ? a.Length : a.Length - 1;
                for (var i = 0; i < count; i++)
                {
                    var j = (i + 1) % a.Length;
                    faces.Add(new[] { a[i], a[j], b[j], b[i] });
                }
            }
            if (isClosed)
            {
                faces.Add(Enumerable.Reverse(rings[0]).ToArray());
                faces.Add(rings[rings.Count - 1].ToArray());
            }
            var brep = new Brep(faces);
            if (isClosed && VolumeMassProperties.SignedVolume(brep._faces) < 0)
                brep._faces = brep._faces.Select(f => Enumerable.Reverse(f).ToArray()).ToList();
            return new[] { brep };
        }

        private static Point3d[] Resample(Curve c, int n, bool closed)
        {
            var count = closed ? n - 1 : n;
            var pts = new Point3d[count];
            for (var i = 0; i < count; i++)
                pts[i] = c.PointAtNormalizedLength(closed ? i / (double)count : i / (double)Math.Max(1, count - 1));
            return pts;
        }

        /// <summary>Plain difference: the first solid plus the others' faces turned inward (right for holes inside it).</summary>
        public static Brep[]? CreateBooleanDifference(IEnumerable<Brep> firstBrep, IEnumerable<Brep> secondBrep, double tolerance)
        {
            // tolerance is not used and no intersection is computed in this stub. RhinoCommon
            // trims the solids along their intersection, whereas here a cutter crossing the first
            // solid's skin is kept whole, with its faces reversed.
            var first = firstBrep?.Where(b => b != null).ToList();
            if (first == null || first.Count == 0)
                return null;
            var cutters = secondBrep?.Where(b => b != null).ToList() ?? new List<Brep>();
            return first.Select(a =>
            {
                var faces = a._faces.Select(f => f.ToArray()).ToList();
                double? exact = a._exactVolume ?? VolumeMassProperties.SignedVolume(a._faces);
                foreach (var b in cutters)
                {
                    if (!BoundingBox.Intersection(a.GetBoundingBox(true), b.GetBoundingBox(true)).IsValid)
                        continue;
                    faces.AddRange(b._faces.Select(f => Enumerable.Reverse(f).ToArray()));
                    exact -= b._exactVolume ?? VolumeMassProperties.SignedVolume(b._faces);
                }
                return new Brep(faces, a._exactVolume != null || cutters.Any(c => c._exactVolume != null) ? exact : null);
            }).ToArray();
        }

        protected override GeometryBase DuplicateShallowCore() => new Brep(_faces, _exactVolume);

        public override bool Transform(Transform xform)
        {
            _faces = _faces.Select(f => f.Select(p => xform * p).ToArray()).ToList();
            if (_exactVolume.HasValue)
                _exactVolume *= Math.Abs(Determinant3(xform));
            return true;
        }

        internal static double Determinant3(Transform t) =>
            t.M00 * (t.M11 * t.M22 - t.M12 * t.M21) - t.M01 * (t.M10 * t.M22 - t.M12 * t.M20) + t.M02 * (t.M10 * t.M21 - t.M11 * t.M20);

        internal override IEnumerable<Point3d> GetBoxPoints() => _faces.SelectMany(f => f);
    }

    public enum LoftType
    {
        Normal = 0,
        Loose = 1,
        Tight = 2,
        Straight = 3,
        Developable = 4,
        Uniform = 5,
    }

    public partial class BrepFace
    {
        private readonly Point3d[] _polygon;

        internal BrepFace(Point3d[] polygon) { _polygon = polygon; }

        public BrepLoop OuterLoop => new(_polygon);

        public bool TryGetPlane(out Plane plane, double tolerance) => OuterLoop.To3dCurve().TryGetPlane(out plane, tolerance);

    }

    public partial class BrepLoop
    {
        private readonly Point3d[] _polygon;

        internal BrepLoop(Point3d[] polygon) { _polygon = polygon; }

        public Curve To3dCurve() => new PolylineCurve(_polygon.Concat(new[] { _polygon[0] }));
    }

    public partial class BrepEdge
    {
        private readonly (Point3d a, Point3d b) _edge;

        internal BrepEdge((Point3d, Point3d) edge) { _edge = edge; }

        public Curve DuplicateCurve() => new LineCurve(_edge.a, _edge.b);
    }

    public partial class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly List<BrepFace> _items;
        internal BrepFaceList(List<BrepFace> items) { _items = items; }
        public int Count => _items.Count;
        public IEnumerator<BrepFace> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BrepEdgeList : IEnumerable<BrepEdge>
    {
        private readonly List<BrepEdge> _items;
        internal BrepEdgeList(List<BrepEdge> items) { _items = items; }
        public int Count => _items.Count;
        public IEnumerator<BrepEdge> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height)
        {
            BaseCircle = baseCircle;
            Height1 = 0;
            Height2 = height;
        }

        private Circle BaseCircle { get; }
        private double Height1 { get; }
        private double Height2 { get; }
        private double TotalHeight => Height2 - Height1;
        private double Radius => BaseCircle.Radius;

        /// <summary>A 64-sided prism around the axis that keeps the cylinder's exact volume.</summary>
        public Brep? ToBrep(bool capBottom, bool capTop)
        {
            if (!BaseCircle.IsValid || TotalHeight == 0) return null;
            var n = NurbsCurve.CircleSegments;
            var axis = BaseCircle.Normal;
            axis.Unitize();
            var bottom = new Point3d[n];
            var top = new Point3d[n];
            for (var i = 0; i < n; i++)
            {
                var p = BaseCircle.PointAt(2 * Math.PI * i / n);
                bottom[i] = p + axis * Height1;
                top[i] = p + axis * Height2;
            }
            var faces = new List<Point3d[]>();
            for (var i = 0; i < n; i++)
            {
                var j = (i + 1) % n;
                faces.Add(new[] { bottom[i], bottom[j], top[j], top[i] });
            }
            if (capBottom) faces.Add(Enumerable.Reverse(bottom).ToArray());
            if (capTop) faces.Add(top.ToArray());
            var brep = new Brep(faces);
            if (capBottom && capTop && VolumeMassProperties.SignedVolume(brep.FacePolygons) < 0)
                brep = new Brep(faces.Select(f => Enumerable.Reverse(f).ToArray()));
            return capBottom && capTop
                ? new Brep(brep.FacePolygons, Math.PI * Radius * Radius * Math.Abs(TotalHeight))
                : brep;
        }
    }

    public partial struct Rectangle3d
    {

        /// <summary>The rectangle in the plane spanned by two opposite corners (projected onto the plane).</summary>
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            Plane = plane;
            plane.ClosestParameter(cornerA, out var ua, out var va);
            plane.ClosestParameter(cornerB, out var ub, out var vb);
            X = new Interval(Math.Min(ua, ub), Math.Max(ua, ub));
            Y = new Interval(Math.Min(va, vb), Math.Max(va, vb));
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }

        public Point3d Corner(int index) => index switch
        {
            0 => Plane.PointAt(X.T0, Y.T0),
            1 => Plane.PointAt(X.T1, Y.T0),
            2 => Plane.PointAt(X.T1, Y.T1),
            _ => Plane.PointAt(X.T0, Y.T1),
        };

        public Polyline ToPolyline() => new(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });

    }
}
