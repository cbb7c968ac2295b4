// Stand-in for RhinoCommon (Rhino can't be had here): 4x4 transforms and planes with real math.
namespace Rhino.Geometry
{
    public partial struct Transform : IEquatable<Transform>
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public Transform(double diagonalValue) : this()
        {
            M00 = M11 = M22 = diagonalValue;
            M33 = 1.0;
        }

        public static Transform Identity => new(1.0);
        public static Transform ZeroTransformation => new();
        public static Transform Unset
        {
            get
            {
                var t = new Transform();
                for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) t[r, c] = RhinoMath.UnsetValue;
                return t;
            }
        }

        public bool IsValid
        {
            get { for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) if (!RhinoMath.IsValidDouble(this[r, c])) return false; return true; }
        }

        public bool IsIdentity => this == Identity;

        public double this[int row, int column]
        {
            get => (row * 4 + column) switch
            {
                0 => M00, 1 => M01, 2 => M02, 3 => M03, 4 => M10, 5 => M11, 6 => M12, 7 => M13,
                8 => M20, 9 => M21, 10 => M22, 11 => M23, 12 => M30, 13 => M31, 14 => M32, 15 => M33,
                _ => throw new IndexOutOfRangeException(),
            };
            set
            {
                switch (row * 4 + column)
                {
                    case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                    case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                    case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                    case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = Identity;
            t.M03 = dx; t.M13 = dy; t.M23 = dz;
            return t;
        }

        public static Transform Scale(Point3d anchor, double scaleFactor) => Scale(new Plane(anchor, Vector3d.ZAxis), scaleFactor, scaleFactor, scaleFactor);

        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            var s = Identity;
            s.M00 = xScaleFactor; s.M11 = yScaleFactor; s.M22 = zScaleFactor;
            return PlaneToPlane(Plane.WorldXY, plane) * s * PlaneToPlane(plane, Plane.WorldXY);
        }

        /// <summary>Rotation about the Z axis through center.</summary>
        public static Transform Rotation(double angleRadians, Point3d rotationCenter) => Rotation(angleRadians, Vector3d.ZAxis, rotationCenter);

        /// <summary>Right-hand rotation about rotationAxis through rotationCenter (Rodrigues).</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var axis = rotationAxis;
            if (!axis.Unitize()) return Identity;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            double x = axis.X, y = axis.Y, z = axis.Z;
            var r = Identity;
            r.M00 = t * x * x + c; r.M01 = t * x * y - s * z; r.M02 = t * x * z + s * y;
            r.M10 = t * x * y + s * z; r.M11 = t * y * y + c; r.M12 = t * y * z - s * x;
            r.M20 = t * x * z - s * y; r.M21 = t * y * z + s * x; r.M22 = t * z * z + c;
            return Translation((Vector3d)rotationCenter) * r * Translation(-(Vector3d)rotationCenter);
        }

        /// <summary>Rotation taking startDirection to endDirection about center.</summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            var a = startDirection; var b = endDirection;
            if (!a.Unitize() || !b.Unitize()) return Identity;
            var axis = Vector3d.CrossProduct(a, b);
            var angle = Vector3d.VectorAngle(a, b);
            if (axis.Length <= RhinoMath.ZeroTolerance)
            {
                if (a * b > 0) return Identity;
                axis.PerpendicularTo(a);
                angle = Math.PI;
            }
            return Rotation(angle, axis, rotationCenter);
        }

        public static Transform Mirror(Point3d pointOnMirrorPlane, Vector3d normalToMirrorPlane)
        {
            var n = normalToMirrorPlane;
            if (!n.Unitize()) return Identity;
            var m = Identity;
            m.M00 = 1 - 2 * n.X * n.X; m.M01 = -2 * n.X * n.Y; m.M02 = -2 * n.X * n.Z;
            m.M10 = -2 * n.Y * n.X; m.M11 = 1 - 2 * n.Y * n.Y; m.M12 = -2 * n.Y * n.Z;
            m.M20 = -2 * n.Z * n.X; m.M21 = -2 * n.Z * n.Y; m.M22 = 1 - 2 * n.Z * n.Z;
            var d = 2 * (n * (Vector3d)pointOnMirrorPlane);
            m.M03 = d * n.X; m.M13 = d * n.Y; m.M23 = d * n.Z;
            return m;
        }

        public static Transform Mirror(Plane mirrorPlane) => Mirror(mirrorPlane.Origin, mirrorPlane.ZAxis);

        /// <summary>Maps plane0's frame onto plane1's frame.</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            var toWorld = FrameToWorld(plane1);
            var fromWorld = FrameToWorld(plane0);
            fromWorld.TryGetInverse(out var inverse);
            return toWorld * inverse;
        }

        /// <summary>Maps coordinates in plane1 to coordinates in plane0.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            var a = FrameToWorld(plane1);
            FrameToWorld(plane0).TryGetInverse(out var inverse);
            return inverse * a;
        }

        private static Transform FrameToWorld(Plane plane)
        {
            var t = Identity;
            t.M00 = plane.XAxis.X; t.M01 = plane.YAxis.X; t.M02 = plane.ZAxis.X; t.M03 = plane.Origin.X;
            t.M10 = plane.XAxis.Y; t.M11 = plane.YAxis.Y; t.M12 = plane.ZAxis.Y; t.M13 = plane.Origin.Y;
            t.M20 = plane.XAxis.Z; t.M21 = plane.YAxis.Z; t.M22 = plane.ZAxis.Z; t.M23 = plane.Origin.Z;
            return t;
        }

        public bool TryGetInverse(out Transform inverseTransform)
        {
            // Gauss-Jordan with partial pivoting on the 4x4 matrix.
            var a = new double[4, 8];
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++) a[r, c] = this[r, c];
                a[r, r + 4] = 1.0;
            }
            for (var col = 0; col < 4; col++)
            {
                var pivot = col;
                for (var r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-300) { inverseTransform = ZeroTransformation; return false; }
                if (pivot != col) for (var c = 0; c < 8; c++) (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
                var p = a[col, col];
                for (var c = 0; c < 8; c++) a[col, c] /= p;
                for (var r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    var f = a[r, col];
                    if (f == 0) continue;
                    for (var c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
                }
            }
            inverseTransform = new Transform();
            for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) inverseTransform[r, c] = a[r, c + 4];
            return true;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var t = new Transform();
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 4; c++)
                    t[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return t;
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            var w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            if (w == 0) w = 1;
            return new Point3d(
                (m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w,
                (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w,
                (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
        }

        public static Vector3d operator *(Transform m, Vector3d v) => new(
            m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
            m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z,
            m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);

        public static bool operator ==(Transform a, Transform b)
        {
            for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) if (a[r, c] != b[r, c]) return false;
            return true;
        }

        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform other) => this == other;
        public override bool Equals(object? obj) => obj is Transform t && this == t;
        public override int GetHashCode() => M03.GetHashCode() ^ M13.GetHashCode() ^ M23.GetHashCode() ^ M00.GetHashCode();
    }

    public partial struct Plane : IEquatable<Plane>
    {
        public Plane(Point3d origin, Vector3d normal) : this()
        {
            Origin = origin;
            var z = normal;
            z.Unitize();
            var x = Vector3d.Zero;
            x.PerpendicularTo(z);
            x.Unitize();
            var y = Vector3d.CrossProduct(z, x);
            y.Unitize();
            XAxis = x; YAxis = y; ZAxis = z;
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) : this()
        {
            Origin = origin;
            var x = xDirection;
            x.Unitize();
            var z = Vector3d.CrossProduct(xDirection, yDirection);
            z.Unitize();
            var y = Vector3d.CrossProduct(z, x);
            y.Unitize();
            XAxis = x; YAxis = y; ZAxis = z;
        }

        public Plane(Point3d origin, Point3d xPoint, Point3d planePoint) : this(origin, xPoint - origin, planePoint - origin) { }

        public Plane(Plane other) : this() { this = other; }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public Vector3d Normal => ZAxis;
        public double OriginZ { get => Origin.Z; set => Origin = new Point3d(Origin.X, Origin.Y, value); }

        public static Plane WorldXY => new() { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
        public static Plane Unset => new() { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

        /// <summary>
        /// Only the origin and a nonzero normal are checked in this stub; RhinoCommon's
        /// Plane.IsValid also requires the three axes to form an orthonormal frame.
        /// </summary>
        public bool IsValid => Origin.IsValid && ZAxis.IsValid && ZAxis.Length > RhinoMath.ZeroTolerance;

        public Point3d PointAt(double u, double v) => Origin + u * XAxis + v * YAxis;
        public Point3d PointAt(double u, double v, double w) => Origin + u * XAxis + v * YAxis + w * ZAxis;

        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            var d = testPoint - Origin;
            s = d * XAxis;
            t = d * YAxis;
            return true;
        }

        /// <summary>Signed distance from the plane along its normal.</summary>
        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;

        public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            var d = ptSample - Origin;
            ptPlane = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
            return true;
        }

        public bool Transform(Transform xform)
        {
            var o = xform * Origin;
            var x = xform * (Origin + XAxis) - o;
            var y = xform * (Origin + YAxis) - o;
            this = new Plane(o, x, y);
            return IsValid;
        }

        public bool Rotate(double angle, Vector3d axis) => Transform(Geometry.Transform.Rotation(angle, axis, Origin));
        public bool Rotate(double angle, Vector3d axis, Point3d centerOfRotation) => Transform(Geometry.Transform.Rotation(angle, axis, centerOfRotation));

        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane other) => this == other;
        public override bool Equals(object? obj) => obj is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ ZAxis.GetHashCode();
    }
}
