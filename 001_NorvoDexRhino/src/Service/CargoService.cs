/*
 * Turns cargo block instances into cargo models and answers questions about them: validity,
 * lashing inputs, the active colour layer and a default ashore placement. TryBuildCargo is the
 * single parser, and every lookup, check and load goes through it. It reads named user strings
 * from the instance, requires POL, POD and Ref, clamps missing or negative numbers to zero, and
 * works out the loaded state from the vessel bounds. Callers choose whether parse failures are
 * logged: loading and lashing paths log them, while plain validity checks stay quiet.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Models.Journey;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.CargoUtils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorvoDex.Rhino.Service.Abstraction;

namespace NorvoDex.Rhino.Service
{
    public class CargoService : ICargoService
    {
        /// <summary>
        /// Unlike the other lookups, this one throws when the object is not a valid cargo, after
        /// logging the reason.
        /// </summary>
        public SpecialCargo GetCargo(RhinoDoc doc, RhinoObject rhinoObject)
        {
            if (TryBuildCargo(doc, rhinoObject, out var cargo, true))
                return cargo;
            throw new InvalidDataException("Cargo information invalid!!");
        }

        /// <summary>
        /// Returns null when any of the three layers cannot be found. The plain "Cargo" layer is
        /// looked up with createIfMissing set to false.
        /// </summary>
        public LashingContext GetLashingLayerContext(RhinoDoc doc)
        {
            if (doc == null) return null;
            var cargoLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo", createIfMissing: false);
            var lashingLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Lashing");
            var lashingLinesLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Lashing::Line");
            if (cargoLayer == null || lashingLayer == null || lashingLinesLayer == null) return null;

            return new LashingContextBuilder()
                .WithCargoLayer(cargoLayer.Index)
                .WithLashingSystem(lashingLayer.Index)
                .WithLashLines(lashingLinesLayer.Index)
                .Build();
        }

        /// <summary>
        /// Returns null for a non-instance object, an invalid cargo, or when either bounding box is
        /// invalid.
        /// </summary>
        public CargoLashingCalculatedData GetCargoInputForLashing(RhinoDoc doc, Guid cargoId)
        {
            var rhinoObject = doc.Objects.Find(cargoId);
            if (!(rhinoObject is InstanceObject instanceObject))
                return null;

            if (!TryBuildCargo(doc, rhinoObject, out var specialCargo, true))
                return null;

            // Length, width and height come from the main cargo geometry's box, while the tipping
            // arm uses the world box of the whole block.
            var mainBoundingBox = CargoUtils.GetMainCargoBoundingBox(instanceObject.InstanceDefinition, instanceObject.InstanceXform);
            var worldBoundingBox = rhinoObject.GetWorldBoundingBox(false);
            if (!mainBoundingBox.IsValid || !worldBoundingBox.IsValid)
                return null;

            var length = MathUtils.MillimetersToMeters(mainBoundingBox.Max.X - mainBoundingBox.Min.X);
            var width = MathUtils.MillimetersToMeters(mainBoundingBox.Max.Y - mainBoundingBox.Min.Y);
            var height = MathUtils.MillimetersToMeters(mainBoundingBox.Max.Z - mainBoundingBox.Min.Z);
            // The sea-exposed height is capped at 2 after the conversion to meters. For a cargo 10
            // by 4 by 3.5, the wind areas are 35 and 14, and the sea areas use 2 and give 20 and
            // 8.
            var stabilityHeight = height > 2 ? 2 : height;

            return new CargoLashingCalculatedDataBuilder()
                .WithCargoName(specialCargo.Items)
                .WithCargoMass(specialCargo.Weight)
                .WithWindExposedArea(length * height, width * height)
                .WithSeaExposedArea(length * stabilityHeight, width * stabilityHeight)
                .WithLeverArms(
                    CargoUtils.GetTippingLevelArm(specialCargo, worldBoundingBox),
                    CargoUtils.GetStabilityLevelArm(doc, specialCargo)
                )
                .WithSelectedPositions(
                    CargoUtils.GetVerticalPosition(doc, specialCargo.WorldCog.Z),
                    CargoUtils.GetLongitudinalPosition(doc, specialCargo.WorldCog.X)
                )
                .Build();
        }

        /// <summary>
        /// The colour mode is decided by layer visibility alone. Exactly one of POL, POD or Ref
        /// must be visible, so any other combination, including all three hidden or two visible,
        /// gives Undefined.
        /// </summary>
        public ColorBy GetActiveLayer(RhinoDoc doc)
        {
            var polLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::POL", out var _);
            var podLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::POD", out var _);
            var refLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Ref", out var _);
            // A missing layer is logged as an error and gives Undefined instead of throwing.
            if (polLayer == null || podLayer == null || refLayer == null)
            {
                Logger.Error("Root layer not found!");
                return ColorBy.Undefined;
            }

            if (polLayer.IsVisible && !podLayer.IsVisible && !refLayer.IsVisible)
                return ColorBy.Pol;
            if (!polLayer.IsVisible && podLayer.IsVisible && !refLayer.IsVisible)
                return ColorBy.Pod;
            if (!polLayer.IsVisible && !podLayer.IsVisible && refLayer.IsVisible)
                return ColorBy.Reference;

            return ColorBy.Undefined;
        }

        public string GetOriginTemplateFile(RhinoDoc doc, Guid cargoId)
        {
            return BlockUtils.GetOriginalLocation(doc, cargoId);
        }

        /// <summary>
        /// Default-ashore transform for a freshly created stowage block.
        /// X = vessel bbox min X,
        /// Y = -(vessel bbox min Y) - 30000,
        /// Z = working deck derived from the top view construction plane.
        /// </summary>
        public Transform GetAshoreStarboard(RhinoDoc doc)
        {
            var workingDeck = GetWorkingDeckByTopCPlane(doc);

            // Anchor X and Y at the vessel's bounding box, not the cargo's own.
            DocumentUtils.GetVesselMinMaxPointCoordinate(doc, out var vesselMin, out var _);

            // Worked example: with the vessel minimum at (-5000, -12000, z), the translation is
            // (-5000, 12000 - 30000 = -18000, working deck).
            return Transform.Translation(vesselMin.X, -vesselMin.Y - 30000, workingDeck);
        }

        public IReadOnlyList<SpecialCargo> LoadCargos(RhinoDoc doc)
        {
            var cargos = new List<SpecialCargo>();
            // Only blocks carrying all the cargo keys are candidates. Candidates that fail to
            // parse are logged and left out instead of stopping the load.
            var cargoObjects = BlockSelectionUtils.FindBlockMatchAllKeys(doc, BlockSelectionUtils.CargoKeys);
            foreach (var obj in cargoObjects)
            {
                if (TryBuildCargo(doc, obj, out var built, logErrors: true))
                    cargos.Add(built);
            }
            return cargos;
        }

        public void SelectCargo(RhinoDoc doc, Guid cargoId)
        {
            RhinoObjectUtils.SelectObject(doc, cargoId);
        }

        public void DeselectCargo(RhinoDoc doc, Guid cargoId)
        {
            RhinoObjectUtils.DeselectObject(doc, cargoId);
        }

        /// <summary>
        /// Besides being a valid cargo, the block definition must contain a nested block instance
        /// named exactly "MainCargoGeometry", compared case-sensitively. The out value stays null
        /// unless true is returned.
        /// </summary>
        public bool IsValidLashedCargo(RhinoDoc doc, RhinoObject rhinoObject, out SpecialCargo specialCargo)
        {
            specialCargo = null;
            if (!TryBuildCargo(doc, rhinoObject, out var cargo, true))
                return false;

            if (rhinoObject is not InstanceObject instanceObject)
                return false;

            var instanceDefinition = instanceObject.InstanceDefinition;
            if (instanceDefinition == null || instanceDefinition.IsDeleted)
                return false;

            foreach (var component in instanceDefinition.GetObjects() ?? Array.Empty<RhinoObject>())
            {
                if (component == null)
                    continue;
                // The attribute name is preferred over the object's own name, and a missing name
                // becomes empty so that the comparison never sees null.
                var name = component.Attributes?.Name ?? component.Name ?? string.Empty;
                if (component is InstanceObject &&
                    string.Equals(name, "MainCargoGeometry", StringComparison.Ordinal))
                {
                    specialCargo = cargo;
                    return true;
                }
            }
            return false;
        }

        public bool IsValidCargo(RhinoDoc doc, RhinoObject rhinoObject)
        {
            return TryBuildCargo(doc, rhinoObject, out _, logErrors: false);
        }

        /// <summary>
        /// Both out values are set only on success and stay null on any failure. The empty Guid and
        /// deleted instances are rejected before any parsing happens.
        /// </summary>
        public bool IsValidCargo(RhinoDoc doc, Guid cargoId, out InstanceObject instanceObject,
            out SpecialCargo specialCargo)
        {
            instanceObject = null;
            specialCargo = null;

            if (Guid.Empty.Equals(cargoId))
                return false;

            if (!(doc.Objects.Find(cargoId) is InstanceObject instance) || instance.IsDeleted)
                return false;

            if (!TryBuildCargo(doc, instance, out var built, logErrors: false))
                return false;

            instanceObject = instance;
            specialCargo = built;
            return true;
        }

        public bool IsValidCargoByType(RhinoDoc doc, RhinoObject rhinoObject, CargoType cargoType)
        {
            // The && stops evaluation early, so cargo is only read after a successful parse and is
            // never null when its type is compared.
            return TryBuildCargo(doc, rhinoObject, out var cargo, logErrors: false) &&
                   cargoType == cargo.CargoType;
        }

        private bool TryBuildCargo(RhinoDoc doc, RhinoObject rhinoObject, out SpecialCargo cargo, bool logErrors)
        {
            cargo = null;

            // Anything other than a live block instance is rejected, whatever user strings it
            // carries.
            if (!(rhinoObject is InstanceObject instanceObj) || instanceObj.IsDeleted)
            {
                if (logErrors) Logger.Error("Invalid cargo information!");
                return false;
            }

            var cargoTypeText = RhinoObjectUtils.GetString(instanceObj, "CargoType", "");
            // Text that cannot be parsed as a cargo type falls back to the enum's default value
            // instead of failing the parse.
            var cargoType = EnumParser.Parse<CargoType>(cargoTypeText).GetValueOrDefault();

            var items = RhinoObjectUtils.GetString(instanceObj, "Items", "");
            var polText = RhinoObjectUtils.GetString(instanceObj, "POL", "");
            var podText = RhinoObjectUtils.GetString(instanceObj, "POD", "");
            var refText = RhinoObjectUtils.GetString(instanceObj, "Ref", "");
            var deckOption = RhinoObjectUtils.GetString(instanceObj, "Deckoption", "");

            // double.MinValue marks a missing or unreadable value. The builder below turns it, and
            // any negative number, into 0.
            var weightValue = RhinoObjectUtils.GetDouble(instanceObj, "Weight", double.MinValue);
            var lengthValue = RhinoObjectUtils.GetDouble(instanceObj, "Length", double.MinValue);
            var widthValue = RhinoObjectUtils.GetDouble(instanceObj, "Width", double.MinValue);
            var heightValue = RhinoObjectUtils.GetDouble(instanceObj, "Height", double.MinValue);

            var localCog = RhinoObjectUtils.GetLocalCog(instanceObj);
            var worldCog = RhinoObjectUtils.GetWorldCog(instanceObj);
            string stack = RhinoObjectUtils.GetString(instanceObj, "Stackable", "");

            // POL, POD and Ref are the only required fields, so a cargo with blank items or zero
            // dimensions still parses.
            if (string.IsNullOrWhiteSpace(polText) || string.IsNullOrWhiteSpace(podText) || string.IsNullOrWhiteSpace(refText))
            {
                if (logErrors)
                    Logger.Error($"Cargo {items} with missing LoadingPort/DischargePort/Reference.");
                return false;
            }

            cargo = new SpecialCargoBuilder()
                .WithId(rhinoObject.Id)
                .WithType(cargoType)
                .WithItems(items)
                .WithDescription(string.Empty)
                .WithBlockName(instanceObj.InstanceDefinition?.Name ?? string.Empty)
                .WithPol(new Port(polText))
                .WithPod(new Port(podText))
                .WithReference(refText)
                .WithStackable(stack)
                .WithDeckOption(deckOption)
                .WithWeight(weightValue >= 0 ? weightValue : 0)
                .WithDimensions(
                    lengthValue >= 0 ? lengthValue : 0,
                    widthValue >= 0 ? widthValue : 0,
                    heightValue >= 0 ? heightValue : 0)
                .WithLocalCog(localCog)
                .WithWorldCog(worldCog)
                .WithLoaded(IsCargoLoaded(doc, instanceObj, worldCog))
                .Build();

            return true;
        }

        private static bool IsCargoLoaded(RhinoDoc doc, InstanceObject cargoInstance, Point3d worldCog)
        {
            // The instance is checked against the vessel's overall bounding box, together with its
            // world centre of gravity.
            DocumentUtils.GetVesselMinMaxPointCoordinate(doc, out var vesselMin, out var vesselMax);
            return RhinoObjectUtils.ValidateObjectsOnboard(cargoInstance, vesselMin, vesselMax, worldCog);
        }

        /// <summary>
        /// Returns 0 when the vessel has no decks.
        /// </summary>
        private static double GetWorkingDeckByTopCPlane(RhinoDoc doc)
        {
            var decks = DocumentUtils.GetVesselDecks(doc).ToArray();
            if (decks.Length == 0)
                return 0;

            // The construction-plane object is found by its user string. If it is missing, or its
            // box is invalid, the first deck in the list is used as the reference height instead.
            var topCp = doc.Objects
                .FindByUserString("CpCrossSession", "TopViewCP", true)
                .FirstOrDefault();
            var bbox = topCp == null ? BoundingBox.Empty : topCp.GetWorldBoundingBox(false);
            // Taking Min.Z of the plane object's box uses its lowest point as the reference
            // height. If no deck lies at or below that height, the height itself is returned.
            var topZ = bbox.IsValid ? bbox.Min.Z : decks.First();

            // Prefer the highest deck at or below the top view construction plane.
            return MathUtils.LowerThan(decks, topZ, includeEqual: true) ?? topZ;
        }
    }
}
