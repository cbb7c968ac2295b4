/*
 * Reads and writes spreader lifting-point selections stored as JSON in the user string
 * SpreaderLiftingPoints of Rhino block definitions, and builds a projection view of a spreader
 * block. When a cargo resolves to a live block definition, the selection is kept there inside a
 * set looked up by spreader key. Otherwise it is stored directly on the spreader's linked block
 * definition as a single selection. Reads follow the same order, trying the cargo set first and
 * then the spreader block. Spreader definitions resolve only when the Temp::Rigging layer exists,
 * and cargo definitions resolve through the injected cargo service.
 */
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Service
{
    /// <summary>
    /// Rhino-side service to inspect and manage spreader lifting points.
    /// </summary>
    public sealed class SpreaderLiftingPointService : ISpreaderLiftingPointService
    {
        #region Constructors
        public SpreaderLiftingPointService(ICargoService cargoService)
        {
            _cargoService = cargoService;
        }
        #endregion

        #region Public Methods
        /// <inheritdoc/>
        public ObjectGeometryProjection GetSpreaderProjectionView(RhinoDoc doc, SpreaderOptionItem spreader)
        {
            if (doc == null || spreader == null)
                return null;

            // The spreader's linked block is resolved onto the rigging layer; a resolver failure
            // has already been logged by TryResolveSpreaderDefinition.
            if (!TryResolveSpreaderDefinition(doc, spreader, out InstanceDefinition defUsed) || defUsed == null)
                return null;

            // The bounding box is used only to reject a block without valid geometry before it is
            // projected.
            var bbox = BlockUtils.GetBoundingBoxBlockDefinition(defUsed, true);
            if (!bbox.IsValid)
            {
                Logger.Warn($"Spreader block '{spreader.BlockName}' has an invalid bounding box.");
                return null;
            }

            return DefinitionGeometryProjector.BuildProjectionView(doc, defUsed);
        }

        /// <inheritdoc/>
        public SpreaderLiftingSelection GetSavedSelection(RhinoDoc doc, SpreaderOptionItem spreader, SpecialCargo cargo)
        {
            if (doc == null || spreader == null)
                return null;

            // A cargo-level entry for this spreader key wins. If there is no cargo, no resolvable
            // cargo definition or no entry for spreader.Key, the spreader block's own stored
            // selection is the fallback.
            if (cargo != null && TryResolveCargoDefinition(doc, cargo, out var cargoDefinition) && cargoDefinition != null)
            {
                var selections = GetCargoSavedSpreaderLiftingPoints(cargoDefinition);
                var selection = selections.Find(spreader.Key);
                if (selection != null)
                    return selection;
            }

            return ReadSpreaderBlockSelection(doc, spreader);
        }

        /// <inheritdoc/>
        public (bool success, string errorMessage) SaveSelectedLiftingPoints(
            RhinoDoc doc,
            SpreaderOptionItem spreader,
            SpreaderLiftingSelection selection,
            SpecialCargo cargo)
        {
            if (selection == null)
                return (false, "Lifting points are missing.");

            if (doc == null || spreader == null)
                return (false, "Spreader is missing.");

            // The key is stamped before saving, overwriting whatever the caller set, so a later
            // Find by spreader.Key in a cargo's set can locate this selection.
            selection.SpreaderKey = spreader.Key;

            if (cargo != null &&
                TryResolveCargoDefinition(doc, cargo, out var cargoDefinition) &&
                cargoDefinition != null)
            {
                // This is a read-modify-write: the stored set is loaded (an empty set if missing
                // or unparsable), the selection goes through Upsert, and the whole resulting set
                // is serialized back, not only this selection.
                var selections = GetCargoSavedSpreaderLiftingPoints(cargoDefinition);
                selections.Upsert(selection);
                var json = ObjectMapper.Serialize(selections);
                return SaveToBlockDefinitionUserString(doc, cargoDefinition, json);
            }

            // Without a usable cargo definition, the single selection is written to the spreader
            // block itself, replacing any JSON stored there before.
            if (!TryResolveSpreaderDefinition(doc, spreader, out var spreaderDefinition) || spreaderDefinition == null)
                return (false, "Spreader block definition not found.");

            var spreaderJson = ObjectMapper.Serialize(selection);
            return SaveToBlockDefinitionUserString(doc, spreaderDefinition!, spreaderJson);
        }
        #endregion

        #region Methods
        private SpreaderLiftingSelection ReadSpreaderBlockSelection(RhinoDoc doc, SpreaderOptionItem spreader)
        {
            if (!TryResolveSpreaderDefinition(doc, spreader, out var definition) || definition == null)
                return null;

            // Uses the same user-string key as the cargo set, but on the spreader block it holds
            // one selection, not a set.
            var userString = definition.GetUserString("SpreaderLiftingPoints");
            if (string.IsNullOrWhiteSpace(userString))
                return null;

            try
            {
                return ObjectMapper.Deserialize<SpreaderLiftingSelection>(userString);
            }
            catch (System.Exception ex)
            {
                // Unparsable JSON is logged and treated as no saved selection rather than thrown
                // to the caller.
                Logger.Warn($"Failed parse spreader lifting points '{spreader.BlockName}': {ex.Message}.");
                return null;
            }
        }

        private static SpreaderLiftingSelectionSet GetCargoSavedSpreaderLiftingPoints(InstanceDefinition cargoDefinition)
        {
            var userString = cargoDefinition.GetUserString("SpreaderLiftingPoints");
            if (string.IsNullOrWhiteSpace(userString))
                return new SpreaderLiftingSelectionSet();

            try
            {
                return ObjectMapper.Deserialize<SpreaderLiftingSelectionSet>(userString);
            }
            catch (System.Exception ex)
            {
                Logger.Warn($"Failed to parse cargo spreader lifting points: {ex.Message}.");
                return new SpreaderLiftingSelectionSet();
            }
        }

        private static (bool Success, string Message) SaveToBlockDefinitionUserString(RhinoDoc doc, InstanceDefinition definition, string json)
        {
            // The write is wrapped in an undo record; EndUndoRecord in finally closes it whether
            // SetUserString succeeds or throws.
            var undoRecord = doc.BeginUndoRecord("Edit Spreader Lifting Points");

            try
            {
                definition.SetUserString("SpreaderLiftingPoints", json);
                doc.Views.Redraw();
                // Success carries a null message; on failure the exception message is returned to
                // the caller.
                return (true, null);
            }
            catch (System.Exception ex)
            {
                Logger.Error("Save spreader lifting points failed.", ex);
                return (false, ex.Message);
            }
            finally
            {
                doc.EndUndoRecord(undoRecord);
            }
        }

        private bool TryResolveCargoDefinition(RhinoDoc doc, SpecialCargo cargo, out InstanceDefinition definition)
        {
            definition = null;
            // The cargo service validates the cargo id and supplies the instance object. A
            // definition marked deleted counts as unresolved.
            if (!_cargoService.IsValidCargo(doc, cargo.Id, out var cargoObject, out _) || cargoObject == null)
                return false;

            definition = cargoObject!.InstanceDefinition;
            return definition is {IsDeleted: false};
        }

        private static bool TryResolveSpreaderDefinition(RhinoDoc doc, SpreaderOptionItem spreader, out InstanceDefinition definition)
        {
            definition = null;

            // Without the Temp::Rigging layer nothing resolves, and this path returns false
            // without logging a warning.
            var riggingLayer = doc.FindLayerByFullPath("Temp::Rigging");
            if (riggingLayer == null || riggingLayer.Index < 0)
                return false;

            // Folder, block name and block file name identify the linked block. The error text is
            // used only in the warning below.
            if (!doc.TryResolveLinkedBlockDefinition(
                    spreader.Folder,
                    spreader.BlockName,
                    spreader.BlockFileName,
                    riggingLayer.Index,
                    out definition,
                    out var error) || definition == null)
            {
                Logger.Warn($"Not found spreader '{spreader.BlockName}': {error ?? "unknown error"}.");
                return false;
            }

            return true;
        }
        #endregion

        #region Fields
        private readonly ICargoService _cargoService;
        #endregion
    }
}
