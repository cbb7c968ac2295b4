/*
 * Ballast optimiser contract: loads tank data from a path, returns an archivable dictionary.
 */
using Rhino.Collections;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.Abstraction
{
    public interface IAutoballast
    {
        void LoadTankData(string filePath);
        ArchivableDictionary OptimizeBallast();
    }
}
