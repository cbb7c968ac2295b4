/*
 * Turns a screen pixel in a viewport into a 3D point by casting the pixel's frustum line onto a
 * plane. The horizontal variant builds that plane at height z, with its normal along world Z.
 */
using System.Drawing;
using Point = System.Drawing.Point;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace NorvoDex.Rhino.Utils
{
    public static class RhinoViewUtils
    {
        public static bool TryProjectToPlane(RhinoViewport viewport, Point screenPoint, Plane plane, out Point3d result)
        {
            result = Point3d.Unset;

            if (!viewport.GetFrustumLine(screenPoint.X, screenPoint.Y, out Line affectedLine))
                return false;

            // param is a parameter on the frustum line, and a line parallel to the plane yields
            // false.
            if (!Intersection.LinePlane(affectedLine, plane, out double param))
                return false;

            result = affectedLine.PointAt(param);
            return result.IsValid;
        }

        public static bool TryProjectToHorizontalPlane(RhinoViewport viewport, Point screenPoint, double z, out Point3d result)
        {
            var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
            return TryProjectToPlane(viewport, screenPoint, plane, out result);
        }
    }
}
