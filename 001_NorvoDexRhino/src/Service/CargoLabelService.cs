/*
 * Rewrites the text labels stored inside cargo block definitions. Requested cargo ids are
 * deduplicated and resolved to a block definition plus composed label text and dimensions. Targets
 * sharing a definition are grouped, because relabelling a definition changes every instance of it.
 * A group is skipped when its definition already holds six labels with the expected text.
 * Otherwise its non-label geometry is kept and six freshly built side labels are appended. All
 * edits share one undo record, and the result reports requested, updated, skipped and failed
 * counts.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Service.Cargo;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.CargoUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Service
{
    public sealed class CargoLabelService : ICargoLabelService
    {
        private readonly ICargoService _cargoService;

        public CargoLabelService(ICargoService cargoService)
        {
            _cargoService = cargoService;
        }

        /// <summary>
        /// Labels every cargo the cargo service loads. A null document passes an empty id list, and
        /// the second overload then reports the missing document.
        /// </summary>
        public CargoLabelUpdateResult UpdateLabels(
            RhinoDoc doc,
            CargoLabelField fields,
            bool redraw = false)
        {
            var cargoIds = doc == null
                ? Array.Empty<Guid>()
                : _cargoService.LoadCargos(doc).Select(cargo => cargo.Id).ToArray();

            return UpdateLabels(doc, cargoIds, fields, redraw);
        }

        public CargoLabelUpdateResult UpdateLabels(
            RhinoDoc doc,
            IReadOnlyCollection<Guid> cargoIds,
            CargoLabelField fields,
            bool redraw = false)
        {
            // requested counts ids as given, duplicates included, and is reported even when the
            // document is missing.
            var requested = cargoIds?.Count ?? 0;
            if (doc == null)
                return new CargoLabelUpdateResult(requested, 0, 0, null, "Document is not available.");

            if (cargoIds == null || cargoIds.Count == 0)
                return new CargoLabelUpdateResult(0, 0, 0, null, null);

            var failures = new List<CargoLabelUpdateFailure>();
            var targets = new List<ResolvedLabelTarget>();
            // A repeated id counts once as skipped and is not resolved again. Example: ids A, A, B
            // give requested 3 and skipped 1 before any label work.
            var seenCargoIds = new HashSet<Guid>();
            var skipped = 0;
            foreach (var cargoId in cargoIds)
            {
                if (!seenCargoIds.Add(cargoId))
                {
                    skipped++;
                    continue;
                }

                if (TryResolveTarget(doc, cargoId, fields, out var target, out var error))
                    targets.Add(target);
                else
                    failures.Add(new CargoLabelUpdateFailure(cargoId, error));
            }

            // With no resolvable targets the method returns before an undo record is opened.
            if (targets.Count == 0)
                return new CargoLabelUpdateResult(requested, 0, skipped, failures, null);

            var updated = 0;
            var undo = doc.BeginUndoRecord("Update Cargo Labels");
            try
            {
                var detailTextLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Detailtext");
                var modelTextLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Modeltext");
                // Returning here still runs the finally block, so the undo record opened above is
                // closed.
                if (detailTextLayer == null || modelTextLayer == null)
                    return new CargoLabelUpdateResult(requested, updated, skipped, failures, "Cargo text layers are missing on document.");

                // Grouping by definition index lets one rebuild serve all instances of a block. If
                // A and B share a definition, one rebuild counts both as updated, and current
                // labels count both as skipped.
                foreach (var group in targets.GroupBy(target => target.Definition.Index))
                {
                    var groupedTargets = group.ToArray();
                    // The first target's text and dimensions stand for the whole group, so cargos
                    // sharing a definition get the same labels.
                    var target = groupedTargets[0];

                    if (HasCurrentLabels(target.Definition, target.LabelText))
                    {
                        skipped += groupedTargets.Length;
                        continue;
                    }
                    
                    // An exception here fails only this group's targets, and the loop moves on to
                    // the next definition.
                    try
                    {
                        if (!RebuildLabels(doc, target, detailTextLayer.Index, modelTextLayer.Index, out var rebuildError))
                        {
                            failures.AddRange(groupedTargets.Select(target => new CargoLabelUpdateFailure(target.CargoId, rebuildError)));
                            continue;
                        }

                        updated += groupedTargets.Length;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Failed to update cargo label definition '{target.Definition.Name}'.", ex, true);
                        failures.AddRange(groupedTargets.Select(target => new CargoLabelUpdateFailure(target.CargoId, ex.Message)));
                    }
                }

                // Redraw happens only when the caller asked for it and at least one definition
                // changed.
                if (redraw && updated > 0)
                    doc.Views.Redraw();

                Logger.Info($"Update cargo labels: requested={requested}, updated={updated}, " +
                            $"skipped={skipped}, failed={failures.Count}.", true);

                return new CargoLabelUpdateResult(requested, updated, skipped, failures, null);
            }
            catch (Exception ex)
            {
                Logger.Error("Update cargo labels failed.", ex, true);
                return new CargoLabelUpdateResult(requested, updated, skipped, failures, ex.Message);
            }
            finally
            {
                doc.EndUndoRecord(undo);
            }
        }

        /// <summary>
        /// Checks, in order, the id, a live instance object, cargo validity and the block
        /// definition, and sets error at the first failing step. On success it composes the label
        /// text for the requested fields and converts the dimensions with MetersToMillimeters.
        /// </summary>
        private bool TryResolveTarget(
            RhinoDoc doc,
            Guid cargoId,
            CargoLabelField fields,
            out ResolvedLabelTarget target,
            out string error)
        {
            target = null;
            error = string.Empty;

            if (cargoId == Guid.Empty)
            {
                error = "Cargo id is invalid.";
                return false;
            }

            if (!(doc.Objects.FindId(cargoId) is InstanceObject cargoInstance) || cargoInstance.IsDeleted)
            {
                error = "Cargo instance not found.";
                return false;
            }

            // The lashed-cargo check runs first. Only when it fails is the instance checked as
            // plain cargo, and either path must yield cargo data.
            var isLashedCargo = _cargoService.IsValidLashedCargo(doc, cargoInstance, out var cargo);
            if (!isLashedCargo
                && (!_cargoService.IsValidCargo(doc, cargoId, out _, out cargo) || cargo == null))
            {
                error = "Cargo instance is invalid.";
                return false;
            }

            if (cargo == null)
            {
                error = "Cargo data is unavailable.";
                return false;
            }

            var definition = ResolveCargoDefinition(cargoInstance, isLashedCargo);
            if (definition == null)
            {
                error = "Cargo block definition not found.";
                return false;
            }

            var labelData = new CargoLabelData
            {
                Item = cargo.Items,
                Length = cargo.Length,
                Width = cargo.Width,
                Height = cargo.Height,
                Weight = cargo.Weight,
                PortOfLoading = cargo.PortOfLoading.Name,
                PortOfDestination = cargo.PortOfDestination.Name,
                Reference = cargo.Reference,
                Stackable = cargo.Stackable,
                StowageRequirement = cargo.DeckOption
            };

            target = new ResolvedLabelTarget(
                cargoId,
                definition,
                CargoLabelComposer.Compose(labelData, fields),
                MathUtils.MetersToMillimeters(cargo.Length),
                MathUtils.MetersToMillimeters(cargo.Width),
                MathUtils.MetersToMillimeters(cargo.Height));
            return true;
        }

        /// <summary>
        /// For lashed cargo, the labels belong to the nested instance named MainCargoGeometry
        /// inside the outer block, not to the outer block. A missing nested instance or a deleted
        /// definition gives null.
        /// </summary>
        private static InstanceDefinition ResolveCargoDefinition(
            InstanceObject cargoInstance,
            bool isLashedCargo)
        {
            var geometryOwner = cargoInstance;
            if (isLashedCargo)
            {
                var nestedGeometry = cargoInstance.InstanceDefinition
                    ?.GetObjects()
                    ?.OfType<InstanceObject>()
                    .FirstOrDefault(obj => string.Equals(obj.GetObjectName(), "MainCargoGeometry", StringComparison.Ordinal));
                if (nestedGeometry == null)
                    return null;

                geometryOwner = nestedGeometry;
            }

            var definition = geometryOwner.InstanceDefinition;
            return definition == null || definition.IsDeleted ? null : definition;
        }

        /// <summary>
        /// Current means exactly six label objects, each a text entity whose plain text matches the
        /// trimmed label text case-sensitively. Any other count, including a partial set, forces a
        /// rebuild.
        /// </summary>
        private static bool HasCurrentLabels(InstanceDefinition definition, string labelText)
        {
            var labels = (definition.GetObjects() ?? Array.Empty<RhinoObject>())
                .Where(IsCargoLabelObject)
                .ToArray();
            if (labels.Length != 6)
                return false;

            var expectedText = labelText.Trim();
            return labels.All(label =>
                label.Geometry is TextEntity text
                && string.Equals(text.PlainText, expectedText, StringComparison.Ordinal));
        }

        /// <summary>
        /// Builds the full replacement contents of the definition: duplicates of every non-label
        /// object and its attributes, followed by the six new labels. Both lists then go to
        /// ModifyGeometry, which replaces what the definition holds, so old labels are dropped
        /// rather than edited.
        /// </summary>
        private static bool RebuildLabels(
            RhinoDoc doc,
            ResolvedLabelTarget target,
            int detailTextLayerIndex,
            int modelTextLayerIndex,
            out string error)
        {
            var geometries = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();

            foreach (var rhinoObject in target.Definition.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                if (rhinoObject?.Geometry == null || IsCargoLabelObject(rhinoObject))
                    continue;

                geometries.Add(rhinoObject.Geometry.Duplicate());
                attributes.Add(rhinoObject.Attributes.Duplicate());
            }

            // A definition holding only labels, or nothing at all, is not rebuilt.
            if (geometries.Count == 0)
            {
                error = "No cargo geometry available to update label.";
                return false;
            }

            var labels = CargoLabelHelper.BuildSideTexts(
                doc,
                target.LabelText,
                target.LengthMm,
                target.WidthMm,
                target.HeightMm,
                detailTextLayerIndex,
                modelTextLayerIndex).ToArray();

            // This six-label count matches the one HasCurrentLabels expects, so a successful
            // rebuild is seen as current on the next call.
            if (labels.Length != 6)
            {
                error = $"Expected 6 cargo labels but generated {labels.Length}.";
                return false;
            }

            foreach (var (geometry, attribute) in labels)
            {
                geometries.Add(geometry);
                attributes.Add(attribute);
            }

            if (!doc.InstanceDefinitions.ModifyGeometry(target.Definition.Index, geometries, attributes))
            {
                error = "Failed to update cargo label geometry.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Label objects are recognised by object name, ignoring case.
        /// </summary>
        private static bool IsCargoLabelObject(RhinoObject obj)
        {
            return string.Equals(obj.GetObjectName(), "Cargo Label", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds per-cargo values resolved before the undo record opens, so the rebuild needs no
        /// further cargo lookups.
        /// </summary>
        private sealed class ResolvedLabelTarget
        {
            public ResolvedLabelTarget(
                Guid cargoId,
                InstanceDefinition definition,
                string labelText,
                double lengthMm,
                double widthMm,
                double heightMm)
            {
                CargoId = cargoId;
                Definition = definition;
                LabelText = labelText;
                LengthMm = lengthMm;
                WidthMm = widthMm;
                HeightMm = heightMm;
            }

            public Guid CargoId { get; }

            public InstanceDefinition Definition { get; }

            public string LabelText { get; }

            public double LengthMm { get; }

            public double WidthMm { get; }

            public double HeightMm { get; }
        }
    }
}
