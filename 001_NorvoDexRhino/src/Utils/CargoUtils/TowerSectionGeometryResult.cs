/*
 * Wraps the geometry list from TowerGeometryBuilder.Build; the list passed in is stored as given,
 * not copied.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils.CargoUtils
{
    internal sealed class TowerSectionGeometryResult
    {
        public TowerSectionGeometryResult(IReadOnlyList<GeometryBase> geometry)
        {
            Geometry = geometry;
        }

        public IReadOnlyList<GeometryBase> Geometry
        {
            get;
        }
    }
}
