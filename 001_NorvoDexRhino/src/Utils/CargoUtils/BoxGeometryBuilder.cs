/*
 * Builds an axis-aligned box with one corner at the world origin, spanning lengthMm along X,
 * widthMm along Y and heightMm along Z. The result is an ordered list: the box Brep first, then
 * the solid hatches made from that Brep, then its edge curves.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils.CargoUtils
{
    internal static class BoxGeometryBuilder
    {
        internal static IEnumerable<GeometryBase> Build(RhinoDoc doc, double lengthMm, double widthMm, double heightMm)
        {
            if (doc == null)
            {
                Logger.Error("Build box geometry with null document!");
                throw new ArgumentNullException(nameof(doc));
            }

            var results = new List<GeometryBase>();
            var interval = new Interval(0, lengthMm);
            var interval1 = new Interval(0, widthMm);
            var interval2 = new Interval(0, heightMm);
            var box = new Box(Plane.WorldXY, interval, interval1, interval2);
            var brep = box.ToBrep();
            // When the box cannot be turned into a Brep, the caller gets an empty list rather than
            // an exception, so callers must handle zero items.
            if (brep == null)
                return results;

            results.Add(brep);
            foreach (var hatch in HatchesUtils.CreateSolidHatchesFromBrep(doc, brep))
                results.Add(hatch);

            foreach (var curve in CurveUtils.GetEdgeCurves(brep))
                results.Add(curve);
            return results;
        }
    }
}
