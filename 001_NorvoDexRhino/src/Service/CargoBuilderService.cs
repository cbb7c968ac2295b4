/*
 * Builds and rebuilds cargo blocks in a Rhino document from a cargo DTO. Create and Update both
 * validate the DTO, normalize its block path, resolve a fixed set of Cargo layers into a
 * CargoContext, and call PrepareGeometry. PrepareGeometry produces parallel geometry and attribute
 * lists from either a linked block file or generated tower, pipe or box geometry, then adds a CoG
 * reference and label texts. Create adds a new uniquely named definition and one instance, while
 * Update replaces the geometry of an existing instance's definition. Both then write cargo
 * attributes onto every instance of that definition inside an undo record, and the DTO itself is
 * changed along the way.
 */
namespace NorvoDex.Rhino.Service
{
    using NorvoDex.Core.Constants;
    using NorvoDex.Core.Dto.CargoDto;
    using NorvoDex.Core.Dto.LayerDto;
    using NorvoDex.Core.Service.Cargo;
    using NorvoDex.Core.Utils;
    using NorvoDex.Core.Validators;
    using NorvoDex.Rhino.Service.Abstraction;
    using NorvoDex.Rhino.Utils;
    using NorvoDex.Rhino.Utils.CargoUtils;
    using global::Rhino;
    using global::Rhino.DocObjects;
    using global::Rhino.Geometry;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Keeps no per-call state; the only field is the settings service, which is asked for the
    /// label fields on each Create or Update.
    /// </summary>
    public sealed class CargoBuilderService : ICargoBuilderService
    {
        private readonly IProjectSettingService _projectSettingService;

        public CargoBuilderService(IProjectSettingService projectSettingService)
        {
            _projectSettingService = projectSettingService ?? throw new ArgumentNullException(nameof(projectSettingService));
        }

        /// <summary>
        /// Returns (success, new instance id, error). The definition is built in local coordinates
        /// around the world origin, and instanceTransform alone decides where the instance sits. On
        /// failure the id is Guid.Empty and whatever this call added to the document is removed by
        /// the local rollback.
        /// </summary>
        public (bool, Guid, string?) Create(RhinoDoc doc, CargoCreateUpdateDto cargoDto, Transform instanceTransform, bool redraw = false)
        {
            // These track what has been added so far. Guid.Empty and -1 mean there is nothing to
            // remove, and the local rollback reads these captured variables at the moment it runs.
            Guid instanceId = Guid.Empty;
            int definitionIndex = -1;
            var linkedDefinitionCreated = false;
            var linkedDefinitionIndex = -1;

            (bool Success, Guid InstanceId, string? ErrorMessage) RollBackAndFail(string message)
            {
                // Removal runs in reverse order of creation: first the instance, then the
                // definition it references, then the linked definition nested inside it.
                if (instanceId != Guid.Empty)
                {
                    doc.Objects.Delete(instanceId, true);
                }

                if (definitionIndex >= 0)
                {
                    doc.InstanceDefinitions.Delete(definitionIndex, true, true);
                }

                // Only a linked definition that this call imported is deleted; when the import
                // reported an existing definition (created false), that definition is kept.
                if (linkedDefinitionCreated && linkedDefinitionIndex >= 0)
                {
                    doc.InstanceDefinitions.Delete(linkedDefinitionIndex, true, true);
                }

                return (false, Guid.Empty, message);
            }

            // Validation and context failures occur before anything is added to the document, so
            // they return directly without calling the rollback.
            var inputValidation = ValidateCreateInputs(doc, cargoDto);
            if (!inputValidation.Success)
            {
                return (false, Guid.Empty, inputValidation.ErrorMessage);
            }

            // Afterwards BlockSourcePath is either the full path of an existing file or null, and
            // null selects generated geometry in PrepareGeometry.
            NormalizeBlockPath(cargoDto);

            Logger.Info($"Start create cargo {cargoDto.Items}");

            // Read once per call and passed down to label composition inside PrepareGeometry.
            var labelFields = _projectSettingService.GetCargoLabelFields(doc);

            // 1. Resolve color preference and cargo context
            var colorPreference = cargoDto.ColorPreference;

            // Fails when any required Cargo layer cannot be found; the document is still unchanged
            // at this point.
            var contextResult = BuildCargoContext(doc, cargoDto);
            if (!contextResult.Success)
            {
                return (false, Guid.Empty, contextResult.ErrorMessage);
            }

            var cargoContext = contextResult.Context!;

            // 2. Prepare geometry (box/pipe + cargo's attributes)
            var normalizedTarget = ToRequestedMillimeters(cargoDto);

            // The requested sizes are nullable millimetres and matter only when a linked block is
            // force scaled; generated geometry reads the DTO's metre values itself.
            var prep = PrepareGeometry(doc, cargoDto, cargoContext, cargoDto.ForceScale, normalizedTarget.lengthMm, normalizedTarget.widthMm, normalizedTarget.heightMm, labelFields);
            if (!prep.Success)
            {
                return (false, Guid.Empty, prep.ErrorMessage);
            }

            List<GeometryBase> geometry = prep.Geometry!.Geometry;
            List<ObjectAttributes> attributes = prep.Geometry!.Attributes;
            // Recorded here so the rollback can remove a linked definition imported during
            // preparation if a later step fails.
            linkedDefinitionIndex = prep.Geometry.LinkedDefinitionIndex;
            linkedDefinitionCreated = prep.Geometry.LinkedDefinitionCreated;

            // 3. Create Block
            var safeItemName = BlockUtils.GetUniqueBlockName(doc, cargoDto.Items);
            Logger.Info($"Cargo block name to create {safeItemName}");
            // The rename happens after PrepareGeometry, so label text already composed carries the
            // name as passed in, while the instance attributes written later receive the unique
            // name stored back in the DTO.
            if (!safeItemName.Equals(cargoDto.Items))
            {
                cargoDto.Items = safeItemName;
                Logger.Info($"Change item name to {safeItemName} because of duplication!");
            }

            // Everything added below belongs to one undo step. EndUndoRecord sits in the finally
            // block, so the record is closed on every exit, including rollbacks and caught
            // exceptions.
            var historyRecord = doc.BeginUndoRecord("Create Cargo");
            try
            {
                // The base point is the world origin; linked block geometry was shifted so its
                // bounding box starts there, so the instance transform carries all placement.
                definitionIndex = doc.InstanceDefinitions.Add(
                    name: safeItemName,
                    description: string.Empty,
                    basePoint: Point3d.Origin,
                    geometry: geometry!,
                    attributes: attributes);

                if (definitionIndex < 0)
                {
                    return RollBackAndFail("Failed to create cargo block definition.");
                }

                // Checked only after the definition exists, so an invalid transform still goes
                // through the rollback and removes the new definition.
                if (!instanceTransform.IsValid)
                {
                    return RollBackAndFail("Failed to resolve cargo instance transform.");
                }

                instanceId = doc.Objects.AddInstanceObject(definitionIndex, instanceTransform);
                if (instanceId == Guid.Empty)
                {
                    return RollBackAndFail("Failed to create cargo instance.");
                }

                var instance = doc.Objects.FindId(instanceId);
                if (instance == null)
                {
                    return RollBackAndFail("Cargo instance not found after creation.");
                }

                // Always compute geometry dimensions (used for cg and group metadata even when a linked block provided geometry)
                var instanceDefinition = doc.InstanceDefinitions[definitionIndex];
                if (instanceDefinition == null)
                {
                    return RollBackAndFail("Failed to retrieve cargo block definition.");
                }

                // For a new cargo the fallback is the Cargo layer; only the Pol, Pod and Reference
                // preferences move the instance to another layer.
                var targetLayerIndex = ResolveTargetLayerIndex(colorPreference, cargoContext, cargoContext.CargoLayer);

                // Prepared dimensions are in millimetres; they are converted to metres before
                // being written into the instance attributes.
                double localLengthM = MathUtils.MillimetersToMeters(prep.Geometry.LengthMm);
                double localWidthM = MathUtils.MillimetersToMeters(prep.Geometry.WidthMm);
                double localHeightM = MathUtils.MillimetersToMeters(prep.Geometry.HeightMm);
                // Applies to every instance of the new definition, which right after creation is
                // only the instance just added.
                UpdateGroupCargoData(doc, instanceDefinition, targetLayerIndex, cargoDto, localLengthM, localWidthM, localHeightM);
                // ColorBy.Type has no layer mapping in ResolveTargetLayerIndex, so the instance
                // stays on the fallback layer and the user is warned to reassign it.
                if (colorPreference.Equals(ColorBy.Type))
                {
                    Logger.Warn("Reassign cargo layer manually for correct color!", true);
                }

                if (redraw)
                {
                    doc.Views.Redraw();
                }

                Logger.Info($"Create cargo id {instanceId} successfully!");
                return (true, instanceId, null);
            }
            catch (Exception ex)
            {
                // Exceptions from the Rhino calls are logged and turned into a failed result after
                // rollback instead of being rethrown.
                Logger.Error("Create cargo failed.", ex, true);
                return RollBackAndFail(ex.Message);
            }
            finally
            {
                doc.EndUndoRecord(historyRecord);
            }
        }

        /// <summary>
        /// Returns (success, error). The existing definition is rebuilt in place, so every instance
        /// of it changes, not only cargoId, and instance transforms are left as they are.
        /// </summary>
        public (bool, string?) Update(RhinoDoc doc, Guid cargoId, CargoCreateUpdateDto cargoDto, bool isRedraw = false)
        {
            // Update adds no definition or instance of its own, so the only item its rollback
            // removes is a linked definition imported during preparation.
            int linkedDefinitionIndex = -1;
            var linkedDefinitionCreated = false;

            (bool Success, string? ErrorMessage) RollBackAndFail(string message)
            {
                if (linkedDefinitionCreated && linkedDefinitionIndex >= 0)
                {
                    doc.InstanceDefinitions.Delete(linkedDefinitionIndex, true, true);
                }

                return (false, message);
            }

            var inputValidation = ValidateUpdateInputs(doc, cargoId, cargoDto);
            if (!inputValidation.Success)
            {
                return (false, inputValidation.ErrorMessage);
            }

            NormalizeBlockPath(cargoDto);

            var labelFields = _projectSettingService.GetCargoLabelFields(doc);

            // Locate instance and definition
            var instSel = doc.Objects.FindId(cargoId) as InstanceObject;
            if (instSel == null)
            {
                return (false, "Cargo instance not found.");
            }

            var instanceDefinition = instSel.InstanceDefinition;
            if (instanceDefinition == null)
            {
                return (false, "Cargo block definition not found.");
            }

            Logger.Info($"Start update cargo {cargoDto.Items} ({cargoId})", true);

            // When the DTO gives no block path, the stored original location is reused, so an
            // update without a path rebuilds from the same block file rather than switching to box
            // geometry. This value is not checked by NormalizeBlockPath; PrepareGeometry fails
            // with "Block file not found" if the file is gone.
            var originalLocation = BlockUtils.GetOriginalLocation(doc, cargoId);
            if (string.IsNullOrWhiteSpace(cargoDto.BlockSourcePath) && !string.IsNullOrWhiteSpace(originalLocation))
            {
                cargoDto.BlockSourcePath = originalLocation;
            }

            // Resolve cargo layers
            var contextResult = BuildCargoContext(doc, cargoDto);
            if (!contextResult.Success)
            {
                return (false, contextResult.ErrorMessage);
            }

            var cargoContext = contextResult.Context!;

            // Targeted layer by preference - Not supported Color By
            int targetLayer = ResolveTargetLayerIndex(cargoDto.ColorPreference, cargoContext, instSel.Attributes.LayerIndex);

            var historyRecord = doc.BeginUndoRecord("Update Cargo");
            try
            {
                // Rebuild geometry from block or box based on the new spec
                Logger.Info($"Rebuild cargo {cargoId} geometries!", true);
                var normalizedTargetMm = ToRequestedMillimeters(cargoDto);

                var prep = PrepareGeometry(doc, cargoDto, cargoContext, cargoDto.ForceScale, normalizedTargetMm.lengthMm, normalizedTargetMm.widthMm, normalizedTargetMm.heightMm, labelFields);
                if (!prep.Success)
                {
                    return RollBackAndFail(prep.ErrorMessage!);
                }

                linkedDefinitionIndex = prep.Geometry!.LinkedDefinitionIndex;
                linkedDefinitionCreated = prep.Geometry.LinkedDefinitionCreated;

                // Replace the block definition geometry
                if (!doc.InstanceDefinitions.ModifyGeometry(
                        instanceDefinition!.Index,
                        prep.Geometry.Geometry!,
                        prep.Geometry.Attributes))
                {
                    return RollBackAndFail("Failed to update cargo block definition.");
                }

                // Handle all instances and force repace
                double localLengthM = MathUtils.MillimetersToMeters(prep.Geometry.LengthMm);
                double localWidthM = MathUtils.MillimetersToMeters(prep.Geometry.WidthMm);
                double localHeightM = MathUtils.MillimetersToMeters(prep.Geometry.HeightMm);
                // Walks every instance of this definition, so all copies receive the new
                // dimensions, DTO data and target layer.
                UpdateGroupCargoData(doc, instanceDefinition, targetLayer, cargoDto, localLengthM, localWidthM, localHeightM);
                if (isRedraw)
                {
                    doc.Views.Redraw();
                }

                Logger.Info($"Update cargo id {cargoId} successfully!", true);
                return (true, null);
            }
            catch (Exception ex)
            {
                Logger.Error("Update cargo failed.", ex, true);
                return RollBackAndFail(ex.Message);
            }
            finally
            {
                doc.EndUndoRecord(historyRecord);
            }
        }

        /// <summary>
        /// Carries PrepareGeometry's output. Geometry and Attributes are parallel lists where item
        /// i of Attributes belongs to item i of Geometry; dimensions are in millimetres, and
        /// LinkedDefinitionIndex is -1 when no block file was used.
        /// </summary>
        private sealed class GeometryPrepResult
        {
            public GeometryPrepResult(List<GeometryBase> geometry, List<ObjectAttributes> attributes, int linkedDefinitionIndex, bool linkedDefinitionCreated, double lengthMm, double widthMm, double heightMm)
            {
                Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
                Attributes = attributes ?? throw new ArgumentNullException(nameof(attributes));
                LinkedDefinitionIndex = linkedDefinitionIndex;
                LinkedDefinitionCreated = linkedDefinitionCreated;
                LengthMm = lengthMm;
                WidthMm = widthMm;
                HeightMm = heightMm;
            }

            public List<GeometryBase> Geometry { get; }

            public List<ObjectAttributes> Attributes { get; }

            public int LinkedDefinitionIndex { get; }

            public bool LinkedDefinitionCreated { get; }

            public double LengthMm { get; }

            public double WidthMm { get; }

            public double HeightMm { get; }
        }

        /// <summary>
        /// Builds the definition contents without adding any objects, though importing a linked
        /// block or resolving the CoG block may add definitions to the document. The returned lists
        /// hold the body geometry first, then an optional CoG reference, then the side texts.
        /// </summary>
        private static (bool Success, GeometryPrepResult? Geometry, string? ErrorMessage) PrepareGeometry(
            RhinoDoc doc,
            CargoCreateUpdateDto cargoDto,
            CargoContext layerContext,
            bool forceScale,
            double? requestedLengthMm,
            double? requestedWidthMm,
            double? requestedHeightMm,
            CargoLabelField labelFields)
        {
            if (layerContext == null)
            {
                return (false, null, "Layer context is not available.");
            }

            var geometries = new List<GeometryBase>();
            var attrs = new List<ObjectAttributes>();

            double lengthMm;
            double widthMm;
            double heightMm;
            // The path is resolved again here because Update may have filled BlockSourcePath from
            // the stored original location after normalization.
            var sourcePath = string.IsNullOrWhiteSpace(cargoDto.BlockSourcePath)
                ? null
                : Path.GetFullPath(cargoDto.BlockSourcePath);
            var linkedDefinitionIndex = -1;
            var linkedDefinitionCreated = false;

            if (!string.IsNullOrWhiteSpace(sourcePath))
            {
                if (!File.Exists(sourcePath))
                {
                    return (false, null, "Block file not found.");
                }

                // The full file path doubles as the definition name passed to the import.
                var importResult = BlockUtils.ImportLinkedBlockDefinition(
                    doc: doc!,
                    blockSourcePath: sourcePath!,
                    blockName: sourcePath,
                    layerIndex: layerContext.CargoLayer);

                if (!importResult.success)
                {
                    return (false, null, importResult.failureReason);
                }

                // Becomes -1 when the import succeeds without a definition; the null check just
                // below then fails the preparation.
                linkedDefinitionIndex = importResult.definition?.Index ?? -1;
                linkedDefinitionCreated = importResult.created;

                var def = importResult.definition;

                if (def == null)
                {
                    return (false, null, $"Failed to prepare linked block definition.");
                }

                // A placeholder with an identity transform occupies index 0 and is replaced below
                // once the local transform is known.
                var irg = new InstanceReferenceGeometry(def.Id, Transform.Identity);
                geometries.Add(irg);

                var attr = new ObjectAttributes
                {
                    LayerIndex = layerContext.CargoLayer,
                    ColorSource = ObjectColorSource.ColorFromLayer,
                    PlotColorSource = ObjectPlotColorSource.PlotColorFromLayer,
                };
                attrs.Add(attr);

                var blockBoundingBox = BlockUtils.GetBoundingBoxBlockDefinition(
                    definition: importResult.definition!,
                    isSkipText: true
                );

                if (!blockBoundingBox.IsValid)
                {
                    return (false, null, "Failed to compute bounding box from linked block.");
                }

                // Factor from model units to millimetres, for example 1000 when the model is in
                // metres, so the measured sizes are in millimetres regardless of model units while
                // the bounding box coordinates stay in model units.
                var globalScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
                var length = Math.Abs(blockBoundingBox.Max.X - blockBoundingBox.Min.X) * globalScale;
                var width = Math.Abs(blockBoundingBox.Max.Y - blockBoundingBox.Min.Y) * globalScale;
                var height = Math.Abs(blockBoundingBox.Max.Z - blockBoundingBox.Min.Z) * globalScale;

                // Moves the bounding box's minimum corner onto the origin; a minimum of (-200, 50,
                // 0) gives a translation of (200, -50, 0), expressed in model units.
                var localXform = Transform.Translation(-blockBoundingBox.Min.X, -blockBoundingBox.Min.Y, -blockBoundingBox.Min.Z);
                Logger.Info($"Pre transform cargo matrix {localXform}", true);

                if (forceScale)
                {
                    // All three requested sizes must be present and positive; a null, zero or
                    // negative value fails the preparation.
                    if (!requestedLengthMm.HasValue || requestedLengthMm <= 0 ||
                        !requestedWidthMm.HasValue || requestedWidthMm <= 0 ||
                        !requestedHeightMm.HasValue || requestedHeightMm <= 0)
                    {
                        return (false, null, "Length/Width/Height must be provided when force scaling a block.");
                    }

                    // A zero extent would leave nothing to divide by when computing the scale
                    // factors below.
                    if (length <= 0 || width <= 0 || height <= 0)
                    {
                        return (false, null, "Linked block has zero-size bounding box; cannot scale.");
                    }

                    // Each factor is requested millimetres over measured millimetres; a request of
                    // 3000 against a measured 1500 gives sx = 2.
                    double sx = requestedLengthMm.Value / length;
                    double sy = requestedWidthMm.Value / width;
                    double sz = requestedHeightMm.Value / height;

                    // The right-hand transform applies first: the block is moved to the origin,
                    // then scaled about the world origin, so its minimum corner stays at the
                    // origin.
                    var scaleXform = Transform.Scale(Plane.WorldXY, sx, sy, sz) * localXform;
                    Logger.Info($"Final transform cargo matrix {scaleXform}", true);
                    geometries[0] = new InstanceReferenceGeometry(def.Id, scaleXform);

                    // After scaling, the reported dimensions are the requested ones rather than
                    // the measured ones.
                    lengthMm = requestedLengthMm.Value;
                    widthMm = requestedWidthMm.Value;
                    heightMm = requestedHeightMm.Value;
                }
                else
                {
                    // Without force scaling the block keeps its own size, and the measured
                    // bounding box sizes are reported.
                    geometries[0] = new InstanceReferenceGeometry(def.Id, localXform);

                    lengthMm = length;
                    widthMm = width;
                    heightMm = height;
                }
            }
            else
            {
                // Generated geometry requires the DTO's metre dimensions; the pipe case below may
                // replace them with the builder's own values.
                lengthMm = MathUtils.MetersToMillimeters(cargoDto.Length!.Value);
                widthMm = MathUtils.MetersToMillimeters(cargoDto.Width!.Value);
                heightMm = MathUtils.MetersToMillimeters(cargoDto.Height!.Value);

                switch (cargoDto.CargoType)
                {
                    case CargoType.TowerSection:
                        var towerResult = TowerGeometryBuilder.Build(doc, cargoDto, layerContext);
                        if (!towerResult.success)
                        {
                            return (false, null, towerResult.errorMessage);
                        }

                        // Attributes are built from the whole geometries list, which at this point
                        // holds only the tower geometry because the list started empty.
                        geometries.AddRange(towerResult.result!.Geometry);
                        attrs.AddRange(CargoAttributesUtils.BuildDefinitionAttributes(geometries, layerContext.CargoLayer, layerContext.BoxLayer, layerContext.HatchLayer));
                        break;
                    case CargoType.Pipe:
                        var pipeResult = PipeGeometryBuilder.Build(doc, lengthMm, widthMm, heightMm, layerContext);
                        if (!pipeResult.Success)
                        {
                            return (false, null, pipeResult.ErrorMessage);
                        }

                        geometries.AddRange(pipeResult.Result!.Geometry);
                        attrs.AddRange(CargoAttributesUtils.BuildDefinitionAttributes(pipeResult.Result!.Geometry, layerContext.CargoLayer, layerContext.BoxLayer, layerContext.HatchLayer));
                        // The pipe builder's dimensions replace the requested ones, so labels, the
                        // generated CoG and the stored dimensions all follow the pipe actually
                        // built.
                        lengthMm = pipeResult.Result!.LengthMm;
                        widthMm = pipeResult.Result.WidthMm;
                        heightMm = pipeResult.Result.HeightMm;
                        break;
                    default:
                        // Covers every CargoType other than tower section and pipe.
                        var box = BoxGeometryBuilder.Build(doc, lengthMm, widthMm, heightMm).ToList();
                        geometries.AddRange(box);
                        attrs.AddRange(CargoAttributesUtils.BuildDefinitionAttributes(box, layerContext.CargoLayer, layerContext.BoxLayer, layerContext.HatchLayer));
                        break;
                }
            }

            // Stops builders that returned nothing from producing an empty definition.
            if (geometries.Count == 0)
            {
                return (false, null, "No geometry available to create cargo.");
            }

            // Fills LocalCog only when auto-generation is on and no value was given, placing it at
            // the centre of the local box in metres, half of each dimension. The value is written
            // back into the DTO itself.
            if (cargoDto.AutoGenerateLocalCog)
            {
                if (!cargoDto.LocalCog.HasValue)
                {
                    cargoDto.LocalCog = new Point3d(
                        MathUtils.MillimetersToMeters(lengthMm) / 2d,
                        MathUtils.MillimetersToMeters(widthMm) / 2d,
                        MathUtils.MillimetersToMeters(heightMm) / 2d);
                }
            }

            // 5. CoG as separate Cargo::Cog block
            const string cogSubfolder = "Common";
            const string cogBlockName = "Cog";
            const string cogFileName = "CoG.3dm";

            // The CoG marker comes from the CoG.3dm file under the Common subfolder and is placed
            // on the Cog layer; if it cannot be resolved, the cargo is still built.
            if (BlockUtils.TryResolveLinkedBlockDefinition(
                   doc,
                   cogSubfolder,
                   cogBlockName,
                   cogFileName,
                   layerContext.CogLayer,
                   out var cogDef,
                   out var cogError) && cogDef != null)
            {
                // LocalCog is in metres and is converted to a millimetre translation that places
                // the marker at that point in the block's local frame.
                var origin = cargoDto.LocalCog!.Value;

                var xform = Transform.Translation(
                    MathUtils.MetersToMillimeters(origin.X),
                    MathUtils.MetersToMillimeters(origin.Y),
                    MathUtils.MetersToMillimeters(origin.Z));

                var irg = new InstanceReferenceGeometry(cogDef.Id, xform);
                geometries.Add(irg);

                attrs.Add(new ObjectAttributes
                {
                    Name = "Cargo Cog",
                    LayerIndex = layerContext.CogLayer,
                    ColorSource = ObjectColorSource.ColorFromLayer,
                    PlotColorSource = ObjectPlotColorSource.PlotColorFromLayer,
                });
            }
            else
            {
                // A missing CoG block is logged as a warning, not returned as an error.
                Logger.Warn(cogError ?? "Failed to prepare cargo CoG block definition; continuing without CoG geometry.", true);
            }

            // 6. Label/dimension text and instance attributes
            var labelData = new CargoLabelData
            {
                Item = cargoDto.Items!,
                Length = MathUtils.MillimetersToMeters(lengthMm),
                Width = MathUtils.MillimetersToMeters(widthMm),
                Height = MathUtils.MillimetersToMeters(heightMm),
                Weight = cargoDto.Weight,
                PortOfLoading = cargoDto.PortOfLoading,
                PortOfDestination = cargoDto.PortOfDestination,
                Reference = cargoDto.Reference,
                Stackable = cargoDto.Stackable,
                StowageRequirement = cargoDto.DeckOption,
            };

            // The label text uses dimensions in metres, while the side text placement below works
            // with the millimetre sizes.
            var cargoText = CargoLabelComposer.Compose(labelData, labelFields);
            var sideTexts = CargoLabelHelper.BuildSideTexts(doc, cargoText, lengthMm, widthMm, heightMm, layerContext.DetailTextLayer, layerContext.ModelTextLayer);

            // Each text is appended together with its own attributes so the two lists stay
            // parallel.
            foreach (var (text, attribute) in sideTexts.ToList())
            {
                geometries.Add(text);
                attrs.Add(attribute);
            }

            var geometryResult = new GeometryPrepResult(geometries, attrs, linkedDefinitionIndex, linkedDefinitionCreated, lengthMm, widthMm, heightMm);
            return (true, geometryResult, null);
        }

        /// <summary>
        /// Converts each metre dimension to millimetres, and each missing dimension stays null.
        /// </summary>
        private static (double? lengthMm, double? widthMm, double? heightMm) ToRequestedMillimeters(CargoCreateUpdateDto dto)
        {
            return (dto.Length.HasValue ? MathUtils.MetersToMillimeters(dto.Length.Value) : null,
                    dto.Width.HasValue ? MathUtils.MetersToMillimeters(dto.Width.Value) : null,
                    dto.Height.HasValue ? MathUtils.MetersToMillimeters(dto.Height.Value) : null);
        }

        /// <summary>
        /// Shared by Create and Update: document, DTO presence, then the DTO's own validation
        /// rules, returning the first failure found.
        /// </summary>
        private static (bool Success, string? ErrorMessage) ValidateCreateInputs(RhinoDoc doc, CargoCreateUpdateDto? dto)
        {
            if (doc is null) return (false, "Document is not available.");
            if (dto is null) return (false, "Cargo is missing.");
            if (!CargoCreateUpdateValidator.TryValidate(dto, out var error)) return (false, error);
            return (true, null);
        }

        /// <summary>
        /// An empty id fails before the document or DTO is checked.
        /// </summary>
        private static (bool Success, string? ErrorMessage) ValidateUpdateInputs(RhinoDoc doc, Guid cargoId, CargoCreateUpdateDto? dto)
        {
            if (cargoId == Guid.Empty) return (false, "Cargo id is invalid.");
            return ValidateCreateInputs(doc, dto);
        }

        /// <summary>
        /// The dimensions are in metres. Each matching instance gets a duplicate of its attributes,
        /// which is changed and then committed through ModifyAttributes.
        /// </summary>
        private static void UpdateGroupCargoData(
            RhinoDoc doc,
            InstanceDefinition definition,
            int targetLayer,
            CargoCreateUpdateDto cargoDto,
            double length,
            double width,
            double height)
        {
            var dimensionsMeters = new CargoInstanceDimensions(length, width, height);

            // Instances are matched by definition id, so every placement of this cargo definition
            // in the document is updated.
            foreach (var inst in doc.Objects.GetObjectList(ObjectType.InstanceReference)
                                     .OfType<InstanceObject>()
                                     .Where(o => o.InstanceDefinition?.Id == definition.Id))
            {
                var attrs = inst.Attributes.Duplicate();
                CargoAttributesUtils.ApplyCargoInstanceAttributes(attrs, cargoDto, dimensionsMeters, targetLayer);
                doc.Objects.ModifyAttributes(inst, attrs, true);
            }
        }

        /// <summary>
        /// All twelve layers must be found, or the whole context fails. The POL, POD and Ref layer
        /// paths are built from the DTO's values; a port of loading "X" looks up "Cargo::POL::X".
        /// </summary>
        private static (bool Success, string? ErrorMessage, CargoContext? Context) BuildCargoContext(RhinoDoc doc, CargoCreateUpdateDto dto)
        {
            if (doc == null)
            {
                return (false, "Document is not available.", null);
            }

            var cargoLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo", true, false);
            var boxLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Box", true, false);
            var hatchLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Hatch", true, false);
            var cogLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Cog", true, false);
            var topViewLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::TopView", true, false);
            var sideViewLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::SideView", true, false);
            var aftViewLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::AftView", true, false);
            var polLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::POL::" + dto.PortOfLoading, true, true);
            var podLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::POD::" + dto.PortOfDestination, true, true);
            var refLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Ref::" + dto.Reference, true, true);
            var detailTextLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Detailtext", true, false);
            var modelTextLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Modeltext", true, false);
            if (cargoLayer == null || boxLayer == null || hatchLayer == null || cogLayer == null || topViewLayer == null
                || sideViewLayer == null || aftViewLayer == null || polLayer == null || podLayer == null || refLayer == null
                || detailTextLayer == null || modelTextLayer == null)
            {
                return (false, "Cargo layers are missing on document.", null);
            }

            var context = new CargoContextBuilder()
                .WithCargoLayer(cargoLayer.Index)
                .WithBoxLayer(boxLayer.Index)
                .WithHatchLayer(hatchLayer.Index)
                .WithCogLayer(cogLayer.Index)
                .WithTopViewLayer(topViewLayer.Index)
                .WithSideViewLayer(sideViewLayer.Index)
                .WithAftViewLayer(aftViewLayer.Index)
                .WithPolLayer(polLayer.Index)
                .WithPodLayer(podLayer.Index)
                .WithRefLayer(refLayer.Index)
                .WithDetailTextLayer(detailTextLayer.Index)
                .WithModelTextLayer(modelTextLayer.Index)
                .Build();

            return (true, null, context);
        }

        /// <summary>
        /// Pol, Pod and Reference redirect to their layer only when its index is non-negative; any
        /// other preference or a negative index returns the fallback. For example, Pod with
        /// PodLayer 7 gives 7, and Type gives the fallback.
        /// </summary>
        private static int ResolveTargetLayerIndex(ColorBy preference, CargoContext layerContext, int fallbackLayerIndex)
        {
            return preference switch
            {
                ColorBy.Pol when layerContext.PolLayer >= 0 => layerContext.PolLayer,
                ColorBy.Pod when layerContext.PodLayer >= 0 => layerContext.PodLayer,
                ColorBy.Reference when layerContext.RefLayer >= 0 => layerContext.RefLayer,
                _ => fallbackLayerIndex,
            };
        }

        /// <summary>
        /// Path.GetFullPath resolves a relative path against the current working directory. A path
        /// to a missing file, or one that makes GetFullPath throw, becomes null, which
        /// PrepareGeometry treats as a request for generated geometry.
        /// </summary>
        private static void NormalizeBlockPath(CargoCreateUpdateDto? dto)
        {
            if (dto == null || string.IsNullOrWhiteSpace(dto.BlockSourcePath))
            {
                return;
            }

            try
            {
                var full = Path.GetFullPath(dto.BlockSourcePath);
                dto.BlockSourcePath = File.Exists(full) ? full : null;
            }
            catch
            {
                dto.BlockSourcePath = null;
            }
        }
    }
}
