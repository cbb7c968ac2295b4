/*
 * Hydrostatic calculator contract: load ship data; set stores, cargo (with an in-hold flag),
 * tweendecks and cranes as mass and position lists; set tanks and cargo wind area; Calculate
 * returns an archivable dictionary.
 */
using NorvoDex.Core.Service.Hydrostatic;
using Rhino.Geometry;
using Rhino.Collections;

namespace NorvoDex.Core.Service.Abstraction;

public interface IHydrostaticCalculator
{
    void LoadShipData();
    void SetStoreList(List<(double Mass, Point3d Position)> stores);
    void SetCargoList(List<(double Mass, Point3d Position, bool IsInHold)> cargoMasses);
    void SetTweendeckList(List<(double Mass, Point3d Position)> tweendecks);
    void SetCraneList(List<(double Mass, Point3d Position)> craneMasses);
    void SetTankList(List<Tank> tanks);
    void SetCargoWindArea(double cargoWindArea, double cargoWindAreaZ);
    ArchivableDictionary Calculate();
}
