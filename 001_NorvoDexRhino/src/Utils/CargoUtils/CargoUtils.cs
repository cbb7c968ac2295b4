/*
 * Derives cargo measurements from a Rhino document for lashing and stability work. Block-based
 * cargo is read through its instance definition, where child objects are matched by name without
 * regard to case: "MainCargoGeometry" marks the cargo body, and "FrameAft"/"FrameFwd" mark tower
 * frames inside nested blocks. Bounding boxes of these objects feed the level-arm calculators.
 * Lashing positions are passed on to CargoLashingPositionCalculator, using vessel extents and
 * decks read from the document. Missing inputs caught by the guards give BoundingBox.Empty or 0.0.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CargoDto;
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Service.Cargo;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Utils;

namespace NorvoDex.Rhino.Utils.CargoUtils
{
    public static class CargoUtils
    {
        /// <summary>
        /// Only the first definition object named MainCargoGeometry is measured, and
        /// definitionToTarget carries its box into the target space. A null definition, or no
        /// matching object, gives BoundingBox.Empty, whose IsValid is false.
        /// </summary>
        public static BoundingBox GetMainCargoBoundingBox(InstanceDefinition definition, Transform definitionToTarget)
        {
            if (definition == null)
            {
                return BoundingBox.Empty;
            }

            var mainGeometry = FindMainCargoGeometry(definition);
            if (mainGeometry == null)
            {
                return BoundingBox.Empty;
            }
            
            return RhinoObjectUtils.GetBoundingBoxInTargetCoordinates(
                mainGeometry,
                definitionToTarget,
                false,
                false);
        }

        public static int GetLongitudinalPosition(RhinoDoc doc, double cogX)
        {
            // Only the X coordinates of the vessel extents are used below, together with the X of
            // the centre of gravity.
            DocumentUtils.GetVesselMinMaxPointCoordinate(doc, out var vesselMinPoint, out var vesselMaxPoint);

            // The warning only reports that the calculator cannot work with these inputs. The
            // calculation below still runs, and its return value is used in either case.
            if (!CargoLashingPositionCalculator.CanCalculateLongitudinalPosition(vesselMinPoint.X, vesselMaxPoint.X, cogX))
            {
                Logger.Warn("Use default lashing longitudinal position!");
            }
            return CargoLashingPositionCalculator.CalculateLongitudinalPosition(vesselMinPoint.X, vesselMaxPoint.X, cogX);
        }
        public static int GetVerticalPosition(RhinoDoc doc, double cogZ)
        {
            var vesselDecks = DocumentUtils.GetVesselDecks(doc).ToArray();

            // As with the longitudinal position, a failed check only logs, and the calculator's
            // result is still returned.
            if (!CargoLashingPositionCalculator.CanCalculateVerticalPosition(vesselDecks))
            {
                Logger.Warn("Use default lashing vertical position.");
            }
            return CargoLashingPositionCalculator.CalculateVerticalPosition(vesselDecks, cogZ);
        }
        
        /// <summary>
        /// Height of the world centre of gravity above the lowest point of the world bounding box,
        /// passed through MillimetersToMeters. For example, WorldCog.Z = 3200 and Min.Z = 800 give
        /// 2400 before conversion. An unset centre of gravity yields 0.0 without reading the box.
        /// </summary>
        public static double GetTippingLevelArm(SpecialCargo cargo, BoundingBox worldBoundingBox)
        {
            return MathUtils.MillimetersToMeters(cargo.WorldCog != Point3d.Unset ? cargo.WorldCog.Z - worldBoundingBox.Min.Z : 0.0);
        }
        
        /// <summary>
        /// Returns 0.0 unless the cargo has a local centre of gravity and its Id resolves to a
        /// block instance that has a definition. Support boxes are then gathered per cargo type in
        /// definition coordinates. Each axis of the local centre of gravity goes through
        /// MetersToMillimeters so it matches those boxes before the calculator runs.
        /// </summary>
        public static double GetStabilityLevelArm(RhinoDoc doc, SpecialCargo cargo)
        {
            if (cargo.LocalCog == Point3d.Unset ||
                doc.Objects.FindId(cargo.Id) is not InstanceObject instanceObj ||
                instanceObj.InstanceDefinition == null)
            {
                return 0.0;
            }

            var cargoLevelArmSupportBoxes = ResolveCargoAndFrameTowerBbox(instanceObj, cargo.CargoType);

            return CargoStabilityLevelArmCalculator.CalculateLevelArmStability(
                cargo.CargoType,
                ToDefinitionCog(cargo.LocalCog),
                cargoLevelArmSupportBoxes);
        }
        
        // Private Methods

        private static Point3d ToDefinitionCog(Point3d localCog) => new (
            MathUtils.MetersToMillimeters(localCog.X),
            MathUtils.MetersToMillimeters(localCog.Y),
            MathUtils.MetersToMillimeters(localCog.Z));

        /// <summary>
        /// Only Standard and TowerSection fill the result. Any other cargo type returns an empty
        /// CargoLevelArmSupportBoxes, so the calculator receives no boxes.
        /// </summary>
        private static CargoLevelArmSupportBoxes ResolveCargoAndFrameTowerBbox(InstanceObject cargoInstance, CargoType cargoType)
        {
            var result = new CargoLevelArmSupportBoxes();
            var definition = cargoInstance.InstanceDefinition;
            if(definition == null) return result;

            switch (cargoType)
            {
                case CargoType.Standard:
                    ResolveStandardCargoBbox(definition, result);
                    break;
                case CargoType.TowerSection:
                    ResolveTowerFrameBbox(definition, result);
                    break;
            }

            return result;
        }

        private static void ResolveStandardCargoBbox(InstanceDefinition definition, CargoLevelArmSupportBoxes supportBoxes)
        {
            // The null-coalescing guard treats a definition whose GetObjects returns null as
            // having no objects.
            var definitionObjects = definition.GetObjects() ?? System.Array.Empty<RhinoObject>();
            var candidateObjects = definitionObjects.Where(o => o?.Geometry != null);
            // Unlike FindMainCargoGeometry, every matching object adds a box. The identity
            // transform keeps those boxes in the definition's own coordinates.
            foreach (var obj in candidateObjects.Where(IsMainCargoGeometryObject))
            {
                AddBoundingBox(supportBoxes.MainGeometryBoxes, obj, Transform.Identity);
            }
        }

        private static void ResolveTowerFrameBbox(InstanceDefinition definition, CargoLevelArmSupportBoxes supportBoxes)
        {
            var definitionObjects = definition.GetObjects() ?? System.Array.Empty<RhinoObject>();
            // Tower frames sit one block deeper. Only MainCargoGeometry objects that are
            // themselves block instances are followed into their definitions.
            var candidateObjects = definitionObjects
                .Where(o => o?.Geometry != null && IsMainCargoGeometryObject(o))
                .OfType<InstanceObject>();

            foreach (var instanceObject in candidateObjects)
            {
                if(instanceObject.InstanceDefinition == null)
                {
                    continue;
                }

                var definitionObjectsOfInstance = instanceObject.InstanceDefinition.GetObjects() ?? System.Array.Empty<RhinoObject>();
                foreach(var frameObj in definitionObjectsOfInstance.Where(IsTowerFrameObject))
                {
                    // Each frame box is mapped by the nested instance's transform, so it shares
                    // the outer definition's coordinates with the centre of gravity.
                    AddBoundingBox(supportBoxes.FrameBoxes, frameObj, instanceObject.InstanceXform);
                }
            }
        }
        
        private static void AddBoundingBox(ICollection<BoundingBox> boxes, RhinoObject obj, Transform transform)
        {
            // Invalid boxes are dropped, so they never reach the calculator through these lists.
            var bb = RhinoObjectUtils.GetBoundingBoxInTargetCoordinates(obj, transform, false, false);
            if (bb.IsValid)
            {
                boxes.Add(bb);
            }
        }

        private static bool HasName(RhinoObject obj, string name)
        {
            // Uses ordinal, case-insensitive comparison: "maincargogeometry" matches, but a name
            // with extra spaces does not.
            return string.Equals(RhinoObjectUtils.GetObjectName(obj), name, System.StringComparison.OrdinalIgnoreCase);
        }

        private static RhinoObject FindMainCargoGeometry(InstanceDefinition definition)
        {
            var definitionObjects = definition.GetObjects() ?? System.Array.Empty<RhinoObject>();
            return definitionObjects.FirstOrDefault(IsMainCargoGeometryObject);
        }

        private static bool IsMainCargoGeometryObject(RhinoObject obj)
        {
            return HasName(obj, "MainCargoGeometry");
        }

        private static bool IsTowerFrameObject(RhinoObject obj)
        {
            return HasName(obj, "FrameAft") || HasName(obj, "FrameFwd");
        }
    }
}
