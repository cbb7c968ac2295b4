// Stand-in for RhinoCommon (Rhino can't be had here): bounding boxes, lines, polylines, boxes, circles and arcs with real math.
namespace Rhino.Geometry
{
    public partial struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
            : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }

        public BoundingBox(IEnumerable<Point3d> points) : this()
        {
            this = Empty;
            foreach (var p in points) Union(p);
        }

        public BoundingBox(IEnumerable<Point3d> points, Transform xform) : this(points.Select(p => xform * p)) { }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);

        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => 0.5 * (Min + Max);
        public Vector3d Diagonal => Max - Min;
        public double Area
        {
            get { var d = Diagonal; return IsValid ? 2 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X) : 0; }
        }

        public double Volume
        {
            get { var d = Diagonal; return IsValid ? d.X * d.Y * d.Z : 0; }
        }

        public Point3d PointAt(double tx, double ty, double tz) => new(
            (1 - tx) * Min.X + tx * Max.X, (1 - ty) * Min.Y + ty * Max.Y, (1 - tz) * Min.Z + tz * Max.Z);

        /// <summary>The 8 corners: bottom (min Z) counter-clockwise from Min, then top.</summary>
        public Point3d[] GetCorners()
        {
            double x0 = Min.X, y0 = Min.Y, z0 = Min.Z, x1 = Max.X, y1 = Max.Y, z1 = Max.Z;
            return new[]
            {
                new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0),
                new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1),
            };
        }

        public bool Contains(Point3d point) => Contains(point, false);

        public bool Contains(Point3d point, bool strict) => strict
            ? point.X > Min.X && point.X < Max.X && point.Y > Min.Y && point.Y < Max.Y && point.Z > Min.Z && point.Z < Max.Z
            : point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;

        public bool Contains(BoundingBox box) => Contains(box, false);
        public bool Contains(BoundingBox box, bool strict) => box.IsValid && Contains(box.Min, strict) && Contains(box.Max, strict);

        public void Union(Point3d point)
        {
            if (!IsValid) { Min = point; Max = point; return; }
            Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
            Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
        }

        public void Union(BoundingBox other) => this = Union(this, other);

        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid) return b;
            if (!b.IsValid) return a;
            var r = a;
            r.Union(b.Min);
            r.Union(b.Max);
            return r;
        }

        public static BoundingBox Union(BoundingBox box, Point3d point)
        {
            var r = box;
            r.Union(point);
            return r;
        }

        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var min = new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z));
            var max = new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
            var r = new BoundingBox(min, max);
            return r.IsValid ? r : Empty;
        }

        /// <summary>Replaces the box by the world-aligned box of its transformed corners.</summary>
        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            this = new BoundingBox(GetCorners().Select(c => xform * c));
            return true;
        }

        public override string ToString() => $"{Min} - {Max}";
    }

    public partial struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public Line(Point3d start, Vector3d span) : this(start, start + span) { }

        public Line(Point3d start, Vector3d direction, double length)
        {
            var d = direction;
            d.Unitize();
            From = start;
            To = start + d * length;
        }

        public Point3d From { get; set; }
        public Point3d To { get; set; }

        public static Line Unset => new(Point3d.Unset, Point3d.Unset);
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;

        public BoundingBox BoundingBox => new(new[] { From, To });

        public Point3d PointAt(double t) => From + t * (To - From);

        public double ClosestParameter(Point3d point)
        {
            var d = Direction;
            var dd = d * d;
            return dd <= 0 ? 0 : ((point - From) * d) / dd;
        }

        public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            var t = ClosestParameter(testPoint);
            if (limitToFiniteSegment) t = Math.Max(0, Math.Min(1, t));
            return PointAt(t);
        }

        public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment) => ClosestPoint(testPoint, limitToFiniteSegment).DistanceTo(testPoint);

        public bool Transform(Transform xform)
        {
            From = xform * From;
            To = xform * To;
            return true;
        }

        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line other) => this == other;
        public override bool Equals(object? obj) => obj is Line l && this == l;
        public override int GetHashCode() => From.GetHashCode() ^ (To.GetHashCode() * 31);
        public override string ToString() => $"{From},{To}";
    }

    public partial class Polyline : Collections.Point3dList
    {
        public Polyline() { }
        public Polyline(int initialCapacity) : base(initialCapacity) { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

        /// <summary>
        /// This stub checks only the point count, unlike Rhino, whose Polyline.IsValid also fails
        /// when two consecutive points coincide. So {(0,0,0), (0,0,0)} is valid here.
        /// </summary>
        public bool IsValid => Count >= 2;
        public bool IsClosed => Count >= 3 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;
        public int SegmentCount => Math.Max(0, Count - 1);

        public double Length
        {
            get { var l = 0.0; for (var i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; }
        }

        public Line SegmentAt(int index) => new(this[index], this[index + 1]);

        public Point3d PointAt(double t)
        {
            if (Count == 0) return Point3d.Unset;
            var i = (int)Math.Floor(t);
            if (i < 0) return this[0];
            if (i >= SegmentCount) return this[Count - 1];
            return SegmentAt(i).PointAt(t - i);
        }

        public double ClosestParameter(Point3d testPoint)
        {
            var best = 0.0; var bestDistance = double.MaxValue;
            for (var i = 0; i < SegmentCount; i++)
            {
                var segment = SegmentAt(i);
                var t = Math.Max(0, Math.Min(1, segment.ClosestParameter(testPoint)));
                var d = segment.PointAt(t).DistanceTo(testPoint);
                if (d < bestDistance) { bestDistance = d; best = i + t; }
            }
            return best;
        }
    }

    public partial struct Box
    {
        public Box(BoundingBox bbox) : this(Plane.WorldXY, bbox) { }

        public Box(Plane basePlane, BoundingBox boundingBox)
        {
            Plane = basePlane;
            X = new Interval(boundingBox.Min.X, boundingBox.Max.X);
            Y = new Interval(boundingBox.Min.Y, boundingBox.Max.Y);
            Z = new Interval(boundingBox.Min.Z, boundingBox.Max.Z);
        }

        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { Plane = basePlane; X = xSize; Y = ySize; Z = zSize; }

        public Box(Plane basePlane, IEnumerable<Point3d> points) : this()
        {
            Plane = basePlane;
            var local = new BoundingBox(points.Select(p => { basePlane.RemapToPlaneSpace(p, out var q); return q; }));
            X = new Interval(local.Min.X, local.Max.X);
            Y = new Interval(local.Min.Y, local.Max.Y);
            Z = new Interval(local.Min.Z, local.Max.Z);
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public Interval Z { get; set; }
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid;
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);
        public double Volume => Math.Abs(X.Length * Y.Length * Z.Length);
        public double Area => 2 * Math.Abs(X.Length * Y.Length + Y.Length * Z.Length + Z.Length * X.Length);
        public BoundingBox BoundingBox => new(GetCorners());
        public Point3d PointAt(double x, double y, double z) => Plane.PointAt(X.ParameterAt(x), Y.ParameterAt(y), Z.ParameterAt(z));

        public Point3d[] GetCorners()
        {
            var p = Plane;
            return new[]
            {
                p.PointAt(X.Min, Y.Min, Z.Min), p.PointAt(X.Max, Y.Min, Z.Min), p.PointAt(X.Max, Y.Max, Z.Min), p.PointAt(X.Min, Y.Max, Z.Min),
                p.PointAt(X.Min, Y.Min, Z.Max), p.PointAt(X.Max, Y.Min, Z.Max), p.PointAt(X.Max, Y.Max, Z.Max), p.PointAt(X.Min, Y.Max, Z.Max),
            };
        }

        public bool Transform(Transform xform)
        {
            var corners = GetCorners().Select(c => xform * c).ToArray();
            var plane = new Plane(corners[0], corners[1], corners[3]);
            var x = corners[0].DistanceTo(corners[1]); var y = corners[0].DistanceTo(corners[3]); var z = corners[0].DistanceTo(corners[4]);
            this = new Box(plane, new Interval(0, x), new Interval(0, y), new Interval(0, z));
            return true;
        }

    }

    public partial struct Circle
    {
        public Circle(double radius) : this(Plane.WorldXY, radius) { }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
        public Circle(Plane plane, Point3d center, double radius) : this(plane, radius) { var p = plane; p.Origin = center; Plane = p; }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.ZAxis;
        public bool IsValid => Radius > 0 && Plane.IsValid;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public BoundingBox BoundingBox
        {
            // This stub only samples 64 points, 2π/64 apart, unlike Rhino, which computes the
            // exact box of the circle. For a circle in a plane parallel to world XY, the samples
            // include the four extremes, so the box is exact. For a tilted circle, an extreme can
            // fall between two samples, and the box can then come out slightly too small.
            get { var circle = this; return new(Enumerable.Range(0, 64).Select(i => circle.PointAt(2 * Math.PI * i / 64))); }
        }
    }

    public partial struct Arc
    {
        public Arc(Circle circle, double angleRadians) : this(circle, new Interval(0, angleRadians)) { }
        public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }
        public Arc(Plane plane, double radius, double angleRadians) : this(new Circle(plane, radius), angleRadians) { }

        public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint) : this()
        {
            // Circle through three points: centre from the perpendicular bisectors in their plane.
            var plane = new Plane(startPoint, pointOnInterior, endPoint);
            plane.RemapToPlaneSpace(pointOnInterior, out var b);
            plane.RemapToPlaneSpace(endPoint, out var c);
            var d = 2 * (b.X * c.Y - b.Y * c.X);
            var ux = (c.Y * (b.X * b.X + b.Y * b.Y) - b.Y * (c.X * c.X + c.Y * c.Y)) / d;
            var uy = (b.X * (c.X * c.X + c.Y * c.Y) - c.X * (b.X * b.X + b.Y * b.Y)) / d;
            var center = plane.PointAt(ux, uy);
            var x = startPoint - center;
            var arcPlane = new Plane(center, x, plane.YAxis - (plane.YAxis * x) / (x * x) * x);
            if (Vector3d.CrossProduct(arcPlane.XAxis, arcPlane.YAxis) * plane.ZAxis < 0) arcPlane = new Plane(center, x, -arcPlane.YAxis);
            Plane = arcPlane;
            Radius = x.Length;
            var end = Vector3d.VectorAngle(x, endPoint - center, arcPlane);
            AngleDomain = new Interval(0, end);
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Interval AngleDomain { get; set; }
        public Point3d Center => Plane.Origin;
        public double Angle => AngleDomain.Length;
        public double Length => Math.Abs(Angle * Radius);
        /// <summary>
        /// This stub accepts any nonzero angle, negative or above 2π, unlike Rhino, whose
        /// Arc.IsValid also requires the angle to lie between zero and 2π. So an arc over the
        /// interval (0, -1) is valid here.
        /// </summary>
        public bool IsValid => Radius > 0 && Plane.IsValid && Angle != 0;
        public Point3d StartPoint => PointAt(AngleDomain.T0);
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
    }
}
