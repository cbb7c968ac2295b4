using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Models.Cargo;
using Rhino;
using Rhino.Geometry;
using System;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Reads and writes lifting-point layer content owned by a cargo object.
/// </summary>
public interface ICargoLiftingPointService
{
    /// <summary>
    /// Reads lifting-point layer content in the cargo object's local CardPlane space.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="cargoId">The cargo object id.</param>
    /// <returns>The local-space lifting points.</returns>
    LiftingPointSet GetLocalLiftingPoints(RhinoDoc doc, Guid cargoId);
    /// <summary>
    /// Projects the cargo BoundingBox outline to XZ.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="cargoId">The cargo object id.</param>
    /// <returns>The projected outline.</returns>
    ObjectGeometryProjection GetCargoProjectionView(RhinoDoc doc, Guid cargoId);

    /// <summary>
    /// Replaces lifting-point layer content from local-space points.
    /// </summary>
    /// <param name="doc">The active Rhino document.</param>
    /// <param name="cargoId">The cargo object id.</param>
    /// <param name="liftingPointSet">The points in cargo-local space.</param>
    /// <returns>A value indicating whether the layer was saved.</returns>
    (bool success, string message) SaveLiftingPoints(RhinoDoc doc, Guid cargoId, LiftingPointSet liftingPointSet);
}
