/*
 * Reads crane positions and directions by mapping points and axes from a part's block space to
 * world space through its InstanceXform. If the id is missing or is not a block instance, the
 * point lookups return Point3d.Unset, while TryGetJibDirection throws.
 */
using NorvoDex.Core.Dto.CraneDto;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils.CraneUtils
{
    public static class CraneUtils
    {
        public static Point3d GetLuffingBasePoint(RhinoDoc doc, Guid id)
        {
            var part = doc.Objects.FindId(id) as InstanceObject;
            if (part == null)
                return Point3d.Unset;

            // The block origin, transformed to world, is the instance's insertion point.
            var p = Point3d.Origin;
            p.Transform(part.InstanceXform);
            return p;
        }

        public static Point3d GetHookRollCenterPoint(RhinoDoc doc, Guid jibId, double jibLengthMm)
        {
            var instance = doc.Objects.FindId(jibId) as InstanceObject;
            if (instance == null)
                return Point3d.Unset;

            // The hook roll centre lies jibLengthMm along the jib block's X axis. For example,
            // 20000 gives block point (20000, 0, 0) before the transform.
            var p = new Point3d(jibLengthMm, 0d, 0d);
            p.Transform(instance.InstanceXform);
            return p;
        }

        public static bool TryGetJibDirection(RhinoDoc doc, CraneInfo crane, out Vector3d direction)
        {
            direction = Vector3d.Unset;
            if (crane.Jib == null)
                return false;

            var element = doc.Objects.FindId(crane.Jib.ObjectId) as InstanceObject;
            if (element != null)
            {
                var xform = element.InstanceXform; // block -> world
                // The first column of the transform is the block X axis in world coordinates.
                // Dropping Z keeps the direction horizontal. Example: M00 = 0.6 and M10 = 0.8 give
                // (0.6, 0.8, 0).
                direction = new Vector3d(xform.M00, xform.M10, 0d);
                if (direction.Unitize())
                    return true;
            }

            // The method returns false only when the crane has no jib. A missing jib object, or an
            // X axis with no horizontal part that cannot be unitized, ends here with an exception.
            throw new InvalidDataException($"Crane id {crane.Id} is not valid to get direct jib!");
        }
    }
}
