/*
 * Turns packing-list preview rows into cargo block instances in a Rhino document. ImportCargoList
 * reads records through PackingListConverter. ImportCargoRecord then builds one prototype per
 * record through the cargo builder, checks it with the cargo service, and copies its instance for
 * the rest of the quantity. Per-record counts accumulate in one shared CargoImportSummary. The
 * whole import sits inside a single undo record, with view redraw suspended while it runs.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Service;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Service
{
    public sealed class CargoImportService : ICargoImportService
    {
        private readonly ICargoBuilderService _cargoBuilderService;
        private readonly ICargoService _cargoService;

        public CargoImportService(ICargoBuilderService cargoBuilderService, ICargoService cargoService)
        {
            _cargoBuilderService = cargoBuilderService ?? throw new ArgumentNullException(nameof(cargoBuilderService));
            _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
        }

        /// <summary>
        /// Returns (success, summary, error). A read failure returns a null summary. An empty
        /// record list, an exception or zero inserted units return false with the summary filled so
        /// far. Example: records with quantities 3 and 2, where the second prototype fails, give
        /// InsertedCount 3, FailedCount 2 and success true.
        /// </summary>
        public (bool, CargoImportSummary, string) ImportCargoList(
            RhinoDoc doc,
            PackingListPreviewData previewData,
            IReadOnlyDictionary<StandardCargoImportField, string> columnMapping,
            CargoType cargoType)
        {
            var readResult = PackingListConverter.ReadCargo(previewData, columnMapping, cargoType);
            if (!readResult.Success)
                return (false, null, readResult.Error);

            var records = readResult.Records ?? new List<PackingListCargoRecord>();
            var summary = new CargoImportSummary { ImportedRows = records.Count };
            if (records.Count == 0)
                return (false, summary, "No valid cargo rows were found in the selected file.");

            // An Undefined colour preference falls back to colouring by type, so the record DTOs
            // get a concrete mode.
            var colorPreference = _cargoService.GetActiveLayer(doc);
            if (colorPreference == ColorBy.Undefined)
                colorPreference = ColorBy.Type;

            var undo = doc.BeginUndoRecord($"Import {records.Count} {cargoType} cargos");
            var wasRedrawEnabled = doc.Views.RedrawEnabled;

            // An exception from a record stops the loop. Units already added stay in the document,
            // and the finally block still restores redraw and closes the undo record.
            try
            {
                if (wasRedrawEnabled)
                    doc.Views.EnableRedraw(false, false, false);

                // Computed once and shared by all records, but used only for records whose own
                // insertion transform is identity.
                var transformStarboardPosition = _cargoService.GetAshoreStarboard(doc);
                foreach (var record in records)
                    ImportCargoRecord(doc, record, colorPreference, cargoType, transformStarboardPosition, summary);
            }
            catch (Exception ex)
            {
                Logger.Error("Import cargo units failed.", ex, true);
                return (false, summary, ex.Message);
            }
            finally
            {
                // Redraw is turned back on only if it was on before, so a caller's disabled state
                // is left as it was.
                if (wasRedrawEnabled)
                    doc.Views.EnableRedraw(true, false, true);

                doc.EndUndoRecord(undo);
            }

            if (summary.InsertedCount == 0)
                return (false, summary, "No cargo units were imported.");

            Logger.Info($"Imported {summary.InsertedCount} {cargoType} cargo units. Failed: {summary.FailedCount}.", true);
            return (true, summary, null);
        }

        /// <summary>
        /// Creates one record's units and updates the summary. A failure before the prototype is
        /// accepted counts the whole quantity, with a minimum of one, so a quantity of 0 still
        /// records one failure.
        /// </summary>
        private void ImportCargoRecord(
            RhinoDoc doc,
            PackingListCargoRecord record,
            ColorBy colorPreference,
            CargoType cargoType,
            global::Rhino.Geometry.Transform transformStarboardPosition,
            CargoImportSummary summary)
        {
            var createDto = record.ToCreateDto(colorPreference, cargoType);
            if (!createDto.LocalCog.HasValue || createDto.LocalCog.Value == global::Rhino.Geometry.Point3d.Unset)
            {
                Logger.Warn($"Skip '{record.Items}': failed to resolve local CoG.", true);
                summary.FailedCount += Math.Max(1, record.Quantity);
                return;
            }

            // An identity insertion transform means the record gave no placement, so the shared
            // starboard transform goes to the builder instead.
            var insertionTransform = record.BuildInsertionTransform(createDto.LocalCog);
            (bool success, Guid cargoId, string error) cargoResult = _cargoBuilderService.Create(doc, createDto, insertionTransform.IsIdentity ? transformStarboardPosition : insertionTransform);
            if (!cargoResult.success || cargoResult.cargoId == Guid.Empty)
            {
                Logger.Warn($"Skip '{record?.Items}': {cargoResult.error}", true);
                summary.FailedCount += Math.Max(1, record?.Quantity ?? 1);
                return;
            }

            if (!IsValidCargoPrototype(doc, cargoResult.cargoId, out var cargoInstanceObj))
            {
                // A created object that fails validation is deleted, so the rejected object does
                // not stay in the document.
                doc.Objects.Delete(cargoResult.cargoId, true);
                Logger.Warn($"Skip '{record.Items}': failed to finalize imported cargo.", true);
                summary.FailedCount += Math.Max(1, record.Quantity);
                return;
            }

            summary.InsertedCount++;
            if (record.Quantity <= 1)
                return;

            // Copies reuse the prototype's block definition, transform and duplicated attributes.
            // With quantity 3, copies 2 and 3 are added here, and a failed copy counts one failure
            // without stopping the rest.
            for (var i = 1; i < record.Quantity; i++)
            {
                var attributes = cargoInstanceObj.Attributes.Duplicate();
                var insertedId = doc.Objects.AddInstanceObject(
                    cargoInstanceObj.InstanceDefinition.Index,
                    cargoInstanceObj.InstanceXform,
                    attributes);

                if (insertedId == Guid.Empty)
                {
                    Logger.Warn($"Failed to duplicate '{record.Items}' copy {i + 1}.", true);
                    summary.FailedCount++;
                    continue;
                }

                summary.InsertedCount++;
            }
        }

        /// <summary>
        /// True only when the id resolves to a block instance that the cargo service accepts; that
        /// instance is handed back for copying.
        /// </summary>
        private bool IsValidCargoPrototype(
            RhinoDoc doc,
            Guid instanceId,
            out global::Rhino.DocObjects.InstanceObject cargoInstanceObj)
        {
            cargoInstanceObj = doc.Objects.FindId(instanceId) as global::Rhino.DocObjects.InstanceObject;
            return cargoInstanceObj != null && _cargoService.IsValidCargo(doc, cargoInstanceObj);
        }
    }
}
