// Stand-in for RhinoCommon (Rhino can't be had here): area and volume mass properties computed
// for real on the stand-in's polygon faces and point-chain curves, and line/plane intersection.
namespace Rhino.Geometry
{
    public partial class VolumeMassProperties : IDisposable
    {
        private VolumeMassProperties(double volume, Point3d centroid)
        {
            Volume = volume;
            Centroid = centroid;
        }

        public double Volume { get; }
        public Point3d Centroid { get; }

        /// <summary>Volume and centroid of a closed brep (divergence theorem over its faces); null for an open one.</summary>
        public static VolumeMassProperties? Compute(Brep brep)
        {
            if (brep == null || !brep.IsValid)
                return null;
            var (volume, centroid) = Integrate(brep.FacePolygons);
            if (Math.Abs(volume) < 1e-12)
                return null;
            var exact = brep.ExactVolume;
            return new VolumeMassProperties(Math.Abs(exact ?? volume), centroid);
        }

        public static VolumeMassProperties? Compute(GeometryBase geometry) => geometry switch
        {
            Brep b => Compute(b),
            InstanceReferenceGeometry r => Compute(r),
            _ => null,
        };

        /// <summary>Block reference: the definition's solids, placed.</summary>
        private static VolumeMassProperties? Compute(InstanceReferenceGeometry reference)
        {
            var def = reference.Definition;
            if (def == null) return null;
            double volume = 0;
            var moment = Vector3d.Zero;
            foreach (var o in def.GetObjects())
            {
                var g = o.Geometry.Duplicate();
                g.Transform(reference.Xform);
                var vm = Compute(g);
                if (vm == null) continue;
                volume += vm.Volume;
                moment += (Vector3d)vm.Centroid * vm.Volume;
            }
            return volume > 0 ? new VolumeMassProperties(volume, new Point3d(moment / volume)) : null;
        }

        public static VolumeMassProperties? Compute(IEnumerable<GeometryBase> geometry)
        {
            double volume = 0;
            var moment = Vector3d.Zero;
            foreach (var g in geometry ?? Array.Empty<GeometryBase>())
            {
                var vm = g == null ? null : Compute(g);
                if (vm == null) continue;
                volume += vm.Volume;
                moment += (Vector3d)vm.Centroid * vm.Volume;
            }
            return volume > 0 ? new VolumeMassProperties(volume, new Point3d(moment / volume)) : null;
        }

        internal static double SignedVolume(IEnumerable<Point3d[]> faces) => Integrate(faces).volume;

        /// <summary>Signed volume and centroid from tetrahedra (origin + fan triangles of each face).</summary>
        private static (double volume, Point3d centroid) Integrate(IEnumerable<Point3d[]> faces)
        {
            double volume = 0;
            var moment = Vector3d.Zero;
            foreach (var f in faces)
                for (var i = 1; i + 1 < f.Length; i++)
                {
                    var a = (Vector3d)f[0];
                    var b = (Vector3d)f[i];
                    var c = (Vector3d)f[i + 1];
                    var v = a * Vector3d.CrossProduct(b, c) / 6.0;
                    volume += v;
                    moment += (a + b + c) * (v / 4.0);
                }
            var centroid = Math.Abs(volume) > 1e-12 ? new Point3d(moment / volume) : Point3d.Origin;
            return (volume, centroid);
        }

        /// <summary>
        /// Dispose does nothing here; in RhinoCommon it frees the native mass-properties object.
        /// </summary>
        public void Dispose() { }
    }

    public partial class AreaMassProperties : IDisposable
    {
        private AreaMassProperties(double area, Point3d centroid)
        {
            Area = area;
            Centroid = centroid;
        }

        public double Area { get; }
        public Point3d Centroid { get; }

        /// <summary>Area enclosed by a closed planar curve; null when it is open.</summary>
        public static AreaMassProperties? Compute(Curve closedPlanarCurve)
        {
            // This stub checks only that the curve is closed, not that it is planar, whereas
            // RhinoCommon expects a closed planar curve and returns null when it cannot compute.
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed)
                return null;
            var pts = closedPlanarCurve.GetPoints();
            return FromPolygons(new[] { pts.Take(pts.Length - 1).ToArray() });
        }

        public static AreaMassProperties? Compute(Brep brep) => brep == null ? null : FromPolygons(brep.FacePolygons);

        public static AreaMassProperties? Compute(Hatch hatch)
        {
            if (hatch == null) return null;
            var outer = hatch.Get3dCurves(true).Select(Compute).FirstOrDefault(a => a != null);
            if (outer == null) return null;
            var holes = hatch.Get3dCurves(false).Select(Compute).Where(a => a != null).ToList();
            var area = outer.Area - holes.Sum(h => h!.Area);
            var moment = (Vector3d)outer.Centroid * outer.Area - holes.Aggregate(Vector3d.Zero, (s, h) => s + (Vector3d)h!.Centroid * h.Area);
            return area > 0 ? new AreaMassProperties(area, new Point3d(moment / area)) : null;
        }

        public static AreaMassProperties? Compute(GeometryBase geometry) => geometry switch
        {
            Curve c => Compute(c),
            Brep b => Compute(b),
            Hatch h => Compute(h),
            _ => null,
        };

        private static AreaMassProperties? FromPolygons(IEnumerable<Point3d[]> polygons)
        {
            double area = 0;
            var moment = Vector3d.Zero;
            foreach (var f in polygons)
                for (var i = 1; i + 1 < f.Length; i++)
                {
                    var cross = Vector3d.CrossProduct(f[i] - f[0], f[i + 1] - f[0]);
                    var a = cross.Length / 2.0;
                    area += a;
                    moment += ((Vector3d)f[0] + (Vector3d)f[i] + (Vector3d)f[i + 1]) * (a / 3.0);
                }
            return area > 0 ? new AreaMassProperties(area, new Point3d(moment / area)) : null;
        }

        public void Dispose() { }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        /// <summary>Parameter on the (infinite) line where it meets the plane; false when parallel.</summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            lineParameter = 0;
            var d = line.Direction;
            var n = plane.ZAxis;
            var denom = d * n;
            if (Math.Abs(denom) < RhinoMath.ZeroTolerance)
                return false;
            lineParameter = ((plane.Origin - line.From) * n) / denom;
            return true;
        }
    }
}
