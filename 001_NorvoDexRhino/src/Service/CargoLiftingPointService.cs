/*
 * Reads, defaults and saves the lifting points of a cargo block, and builds the geometry
 * projection used to derive them. Each public method first resolves the cargo through the injected
 * cargo service, so an unknown, deleted or invalid id gives null or a failure tuple. Lifting
 * points are stored as JSON in the "LiftingPoints" user string of the block definition, not of the
 * placed instance.
 */
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Service.Cargo;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using System;
using NorvoDex.Rhino.Service.Abstraction;

namespace NorvoDex.Rhino.Service
{
    /// <summary>
    /// Rhino implementation of <see cref="ICargoLiftingPointService"/>.
    /// Reuses <see cref="ICargoService"/> for validation and <see cref="ObjectMapper"/>
    /// for the UserString wire format.
    /// </summary>
    public class CargoLiftingPointService : ICargoLiftingPointService
    {
        /// <summary>
        /// Used for one purpose only: turning a cargo id into its instance object and its parsed
        /// cargo data.
        /// </summary>
        private readonly ICargoService _cargoService;

        public CargoLiftingPointService(ICargoService cargoService)
        {
            _cargoService = cargoService;
        }

        /// <summary>
        /// Resolution order: points stored on the definition are used first. When none are stored,
        /// or the stored set is empty or cannot be parsed, defaults are calculated from the
        /// projection. Null comes back if the cargo is invalid or the projection cannot be built.
        /// </summary>
        public LiftingPointSet GetLocalLiftingPoints(RhinoDoc doc, Guid cargoId)
        {
            if (!_cargoService.IsValidCargo(doc, cargoId, out var instance, out var specialCargo) || instance == null)
                return null;

            var local = ReadLocalLiftingPoints(instance, cargoId);
            if (local != null && local.Points.Count > 0)
                return local;

            // Defaults need the cargo's local centre of gravity, so without parsed cargo data
            // there is nothing to fall back on.
            if (specialCargo == null)
                return null;

            var projection = BuildProjection(doc, instance, specialCargo);
            return projection == null ? null : LiftingPointDefaultsCalculator.Create(projection);
        }

        /// <summary>
        /// Requires both the instance and the parsed cargo, because the projection is built around
        /// the cargo's local centre of gravity.
        /// </summary>
        public ObjectGeometryProjection GetCargoProjectionView(RhinoDoc doc, Guid cargoId)
        {
            if (!_cargoService.IsValidCargo(doc, cargoId, out var instance, out var specialCargo) ||
                instance == null || specialCargo == null)
                return null;

            return BuildProjection(doc, instance, specialCargo);
        }

        /// <summary>
        /// On success the message is null. Because the JSON goes on the block definition, every
        /// instance of that definition shares the saved points.
        /// </summary>
        public (bool success, string message) SaveLiftingPoints(RhinoDoc doc, Guid cargoId, LiftingPointSet liftingPointSet)
        {
            if (liftingPointSet == null)
                return (false, "Lifting points are missing.");
            if (!_cargoService.IsValidCargo(doc, cargoId, out var instance, out _) || instance == null)
                return (false, "Cargo instance not found.");

            var instanceDef = instance.InstanceDefinition;
            if (instanceDef == null || instanceDef.IsDeleted)
                return (false, "Cargo block definition not found.");

            var json = ObjectMapper.Serialize(liftingPointSet);
            // The user-string write sits inside an undo record, so the edit can be undone. The
            // finally block closes the record even if the write throws.
            var record = doc.BeginUndoRecord("Edit Lifting Points");
            try
            {
                instanceDef.SetUserString("LiftingPoints", json);
                doc.Views.Redraw();
                Logger.Info($"Saved lifting points for cargo {cargoId}.", false);
                return (true, null);
            }
            catch (Exception ex)
            {
                Logger.Error("Save lifting points failed.", ex);
                return (false, ex.Message);
            }
            finally
            {
                doc.EndUndoRecord(record);
            }
        }

        // ---- helpers -----------------------------------------------------

        private static LiftingPointSet ReadLocalLiftingPoints(InstanceObject instance, Guid cargoId)
        {
            // Nothing stored, or only whitespace, counts the same as no points, and the caller
            // then falls back to defaults.
            var raw = instance.InstanceDefinition?.GetUserString("LiftingPoints");
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            try
            {
                return ObjectMapper.Deserialize<LiftingPointSet>(raw);
            }
            catch (Exception ex)
            {
                // Malformed JSON is logged as a warning, not an error, and treated as absent, so
                // reading never throws to the caller.
                Logger.Warn($"Failed to parse lifting points for cargo {cargoId}: {ex.Message}.");
                return null;
            }
        }

        private static ObjectGeometryProjection BuildProjection(RhinoDoc doc, InstanceObject instance, SpecialCargo cargo)
        {
            var instanceDef = instance.InstanceDefinition;
            if (instanceDef == null)
                return null;

            // The projection comes from the definition's geometry, in block-local coordinates,
            // since the centre of gravity passed in is the local one and not the world one.
            return DefinitionGeometryProjector.BuildProjectionView(doc, instanceDef, cargo.LocalCog);
        }
    }
}
