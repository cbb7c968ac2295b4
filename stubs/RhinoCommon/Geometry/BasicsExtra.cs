// Stand-in for RhinoCommon (Rhino can't be had here): members of the basic geometry types that the
// Rhino services (001) call and that turn them into the stand-in's curves and breps.
namespace Rhino.Geometry
{
    public partial struct Circle
    {
        /// <summary>The circle as a closed 64-segment chain that remembers it is a circle.</summary>
        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromCircle(this);

        public bool Transform(Transform xform)
        {
            var edge = xform * PointAt(0);
            var plane = Plane;
            if (!plane.Transform(xform))
                return false;
            Plane = plane;
            Radius = plane.Origin.DistanceTo(edge);
            return true;
        }
    }

    public partial class Polyline
    {
        public PolylineCurve ToPolylineCurve() => new(this);

        public NurbsCurve ToNurbsCurve() => new(this);
    }

    public partial struct Box
    {
        public Brep? ToBrep() => Brep.CreateFromBox(this);
    }

    public partial struct Point2d
    {
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y);
    }

    public partial struct Transform
    {
        /// <summary>Bottom row 0 0 0 1 (no projection).</summary>
        public bool IsAffine => M30 == 0 && M31 == 0 && M32 == 0 && M33 == 1;
    }
}
