/*
 * Declares spreader lifting point handling: a geometry projection view of a spreader, reading a
 * saved lifting point selection, and saving a new one. Both reading and saving take an optional
 * cargo.
 */
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Models.Cargo;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

public interface ISpreaderLiftingPointService
{
    ObjectGeometryProjection GetSpreaderProjectionView(RhinoDoc doc, SpreaderOptionItem spreader);

    SpreaderLiftingSelection GetSavedSelection(RhinoDoc doc, SpreaderOptionItem spreader, SpecialCargo? cargo);

    (bool success, string errorMessage) SaveSelectedLiftingPoints(
        RhinoDoc doc,
        SpreaderOptionItem spreader,
        SpreaderLiftingSelection selection,
        SpecialCargo? cargo);
}
