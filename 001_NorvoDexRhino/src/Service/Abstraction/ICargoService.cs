using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Models.Cargo;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Reads cargo data from document objects. The validation methods hand back the parsed cargo
/// through out parameters when they return true.
/// </summary>
public interface ICargoService
{
    SpecialCargo GetCargo(RhinoDoc doc, RhinoObject rhinoObject);

    LashingContext GetLashingLayerContext(RhinoDoc doc);

    ColorBy GetActiveLayer(RhinoDoc doc);

    string GetOriginTemplateFile(RhinoDoc doc, Guid cargoId);

    Transform GetAshoreStarboard(RhinoDoc doc);

    /// <summary>
    /// Loads every valid cargo instance in the document as fully initialized
    /// <see cref="SpecialCargo"/> objects.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <returns>Materialized cargo objects whose transforms are prepared for off-thread calculations.</returns>
    IReadOnlyList<SpecialCargo> LoadCargos(RhinoDoc doc);

    void SelectCargo(RhinoDoc doc, Guid cargoId);

    CargoLashingCalculatedData GetCargoInputForLashing(RhinoDoc doc, Guid cargoId);

    void DeselectCargo(RhinoDoc doc, Guid cargoId);

    bool IsValidLashedCargo(RhinoDoc doc, RhinoObject rhinoObject, out SpecialCargo specialCargo);

    bool IsValidCargo(RhinoDoc doc, Guid cargoId, out InstanceObject instanceObject, out SpecialCargo specialCargo);
    /// <summary>
    /// This overload only answers yes or no, without the instance object or the parsed cargo.
    /// </summary>
    bool IsValidCargo(RhinoDoc doc, RhinoObject rhinoObject);

    /// <summary>
    /// Determines whether an arbitrary Rhino object represents a valid
    /// <see cref="CargoType"/> cargo instance.
    /// </summary>
    /// <param name="doc">The document containing the object.</param>
    /// <param name="rhinoObject">The object to inspect.</param>
    /// <param name="cargoType">The expected cargo type.</param>
    bool IsValidCargoByType(RhinoDoc doc, RhinoObject rhinoObject, CargoType cargoType);
}
