/*
 * Moves the block instances of unloaded cargo into rows below the vessel, with the caller's
 * visible cargo first and the other unloaded cargo after it. ApplyLayout takes the horizontal span
 * and first-row top from the vessel extents. It measures each cargo instance's world bounding box
 * and passes the widths and heights to CargoRowLayoutPlanner. The returned placements are applied
 * as XY translations. All moves in one call share a single undo record, which opens at the first
 * real move and closes in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Models;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Service.Cargo;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using RhinoCommonPoint3d = Rhino.Geometry.Point3d;
using Rhino;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Service {

    /// <summary>
    /// Arranges unloaded cargo objects in the document into rows following the cargo list order.
    /// </summary>
    public class CargoSortService : ICargoSortService {

        /// <summary>
        /// Returns early without touching the document when there is no cargo, when the bounds are
        /// unusable, or when the span is narrower than the tolerance.
        /// </summary>
        public void ApplyLayout(RhinoDoc doc, IReadOnlyList<SpecialCargo> visibleCargoSequence, IReadOnlyList<SpecialCargo> allCargoItems, bool isRedraw) {
            if ( allCargoItems.Count == 0 ) {
                // Nothing to sync.
                return;
            }

            // The floor keeps the tolerance positive even when the document tolerance is zero, so
            // the later unchanged-position checks still compare against a real margin.
            double tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-06);
            if ( !TryGetLayoutBounds(doc, out double currentLayoutMinX, out double currentLayoutMaxX, out double firstRowMaxY) ) {
                Logger.Warn("Skip cargo geometry layout because bounds are invalid.");
                return;
            }

            // TryGetLayoutBounds validates with a fixed 1e-06, so this second check also rejects
            // spans narrower than the document tolerance.
            if ( currentLayoutMaxX <= currentLayoutMinX + tol ) {
                // No usable horizontal span; skip layout sync.
                return;
            }

            // An item counts as visible only if it is non-null, has a non-empty id and is not
            // loaded. The set lets the next loop exclude these items in constant time.
            HashSet<Guid> visibleCargoIds = new HashSet<Guid> { };
            foreach ( SpecialCargo item in visibleCargoSequence ) {
                if ( item == null ) {
                    continue;
                }

                if ( item.Id == Guid.Empty ) {
                    continue;
                }

                if ( item.Loaded ) {
                    continue;
                }

                visibleCargoIds.Add(item.Id);
            }

            // Hidden cargo keeps the order of allCargoItems, so the rows placed after the visible
            // ones follow the full list order.
            List<SpecialCargo> hiddenCargoSequence = new List<SpecialCargo> { };
            foreach ( SpecialCargo item in allCargoItems ) {
                if ( item == null ) {
                    continue;
                }

                if ( item.Id == Guid.Empty ) {
                    continue;
                }

                if ( item.Loaded ) {
                    continue;
                }

                if ( visibleCargoIds.Contains(item.Id) ) {
                    continue;
                }

                hiddenCargoSequence.Add(item);
            }

            // A serial of 0 means no undo record is open. ApplyPlannedCargoPlacements sets it by
            // ref when the first object actually moves.
            int movedCount = 0;
            uint undoRecordSerial = 0;
            // The finally block closes any undo record opened during placement even if collection,
            // planning or a transform throws. The exception still propagates, and the redraw and
            // log are skipped.
            try {
                // The visible list is not deduplicated, so an id repeated in visibleCargoSequence
                // gives repeated candidates, while the lookup built next keeps only the first
                // entry for each id.
                List<CargoLayoutObject> visibleCargoLayoutObjects = CollectPlaceableCargoLayoutObjects(doc, visibleCargoSequence, tol);
                List<CargoLayoutObject> hiddenCargoLayoutObjects = CollectPlaceableCargoLayoutObjects(doc, hiddenCargoSequence, tol);
                Dictionary<Guid, CargoLayoutObject> cargoLayoutObjectById = BuildCargoLayoutObjectLookup(visibleCargoLayoutObjects, hiddenCargoLayoutObjects);
                // Only id, width and height reach the planner. The results come back as target
                // minimum corners keyed by id and are matched to objects through the lookup.
                CargoRowLayoutPlan layoutPlan = CargoRowLayoutPlanner.PlanVisibleAndHiddenCargoRows(
                    visibleCargoLayoutObjects.Select(p => p.LayoutCandidate).ToArray(),
                    hiddenCargoLayoutObjects.Select(p => p.LayoutCandidate).ToArray(),
                    currentLayoutMinX,
                    currentLayoutMaxX,
                    firstRowMaxY,
                    tol
                );

                movedCount += ApplyPlannedCargoPlacements(doc, layoutPlan.Placements, cargoLayoutObjectById, tol, ref undoRecordSerial);
            }
            finally {
                if ( undoRecordSerial != 0 ) {
                    // Close only when an undo record was actually opened.
                    doc.EndUndoRecord(undoRecordSerial);
                }
            }

            if ( movedCount <= 0 ) {
                // No visual updates were needed.
                return;
            }

            if ( isRedraw ) {
                doc.Views.Redraw();
            }

            // The visible count logged is the raw input count, including null, empty-id or loaded
            // entries that were skipped.
            Logger.Info($"Synced cargo geometry from list state. visible={visibleCargoSequence.Count}, hidden={hiddenCargoSequence.Count}, moved={movedCount}.");
        }

        /// <summary>
        /// Ignores placements whose id has no layout object and returns the number of objects that
        /// were actually transformed.
        /// </summary>
        private static int ApplyPlannedCargoPlacements(RhinoDoc doc, IEnumerable<CargoRowPlacement> plannedPlacements, IReadOnlyDictionary<Guid, CargoLayoutObject> cargoLayoutObjectById, double tolerance, ref uint undoRecordSerial) {
            int movedCount = 0;
            foreach ( CargoRowPlacement plannedPlacement in plannedPlacements ) {
                if ( !cargoLayoutObjectById.TryGetValue(plannedPlacement.Id, out CargoLayoutObject? cargoLayoutObject) ) {
                    continue;
                }

                // The translation aligns the bounding-box minimum corner with the target. For
                // example, a box min of (1200, -5600) and a target of (0, -5000) give a move of
                // (-1200, 600), and Z is left unchanged.
                double deltaX = plannedPlacement.TargetMinX - cargoLayoutObject.CargoBoundingBox.Min.X;
                double deltaY = plannedPlacement.TargetMinY - cargoLayoutObject.CargoBoundingBox.Min.Y;
                // Objects already within tolerance on both axes are neither moved nor counted, so
                // an unchanged layout opens no undo record.
                if ( Math.Abs(deltaX) <= tolerance && Math.Abs(deltaY) <= tolerance ) {
                    continue;
                }

                undoRecordSerial = EnsureUndoRecordSerial(doc, undoRecordSerial);
                global::Rhino.Geometry.Transform translation = global::Rhino.Geometry.Transform.Translation(deltaX, deltaY, 0);
                // Passing true replaces the original object. An empty returned id is treated as a
                // failed move and is not counted.
                Guid updatedObjectId = doc.Objects.Transform(cargoLayoutObject.CargoObject, translation, true);
                if ( updatedObjectId == Guid.Empty ) {
                    continue;
                }

                movedCount += 1;
            }

            return movedCount;
        }

        /// <summary>
        /// Returns the given serial if it is nonzero and otherwise opens a new record. Callers must
        /// store the result back so that later calls reuse the same record.
        /// </summary>
        private static uint EnsureUndoRecordSerial(RhinoDoc doc, uint undoRecordSerial) {
            if ( undoRecordSerial != 0 ) {
                // Reuse the existing undo block.
                return undoRecordSerial;
            }

            // Create one undo block only when changes exist.
            return doc.BeginUndoRecord("Sync cargo list layout");
        }

        /// <summary>
        /// If the vessel min and max points coincide, the span falls back to 0 to 100000. The first
        /// row's top edge sits 5000 units below the vessel's lowest Y, so a vessel min Y of 2000
        /// gives -3000.
        /// </summary>
        private static bool TryGetLayoutBounds(RhinoDoc document, out double layoutMinX, out double layoutMaxX, out double firstRowMaxY) {
            RhinoCommonPoint3d min = new RhinoCommonPoint3d();
            RhinoCommonPoint3d max = new RhinoCommonPoint3d();
            DocumentUtils.GetVesselMinMaxPointCoordinate(document, out min, out max);
            layoutMinX = min.X;
            layoutMaxX = max.X;
            if ( min.Equals(max) ) {
                layoutMinX = 0;
                layoutMaxX = 100000;
            }
            firstRowMaxY = min.Y - 5000;
            return CargoRowLayoutPlanner.HasUsableLayoutBounds(layoutMinX, layoutMaxX, firstRowMaxY, 1e-06);
        }

        /// <summary>
        /// Repeats ApplyLayout's null, empty-id and loaded checks, and also drops items that don't
        /// resolve to a block instance, whose box is invalid, or whose width or height is within
        /// tolerance. The input order is preserved.
        /// </summary>
        private List<CargoLayoutObject> CollectPlaceableCargoLayoutObjects(RhinoDoc doc, IEnumerable<SpecialCargo> cargoSequence, double tolerance) {
            List<CargoLayoutObject> cargoLayoutObjects = new List<CargoLayoutObject> { };
            foreach ( SpecialCargo item in cargoSequence ) {
                if ( item == null ) {
                    continue;
                }

                if ( item.Id == Guid.Empty ) {
                    continue;
                }

                if ( item.Loaded ) {
                    continue;
                }

                InstanceObject cargoObject = doc.Objects.FindId(item.Id) as InstanceObject;
                if ( cargoObject == null ) {
                    continue;
                }

                // The box is measured before any move and serves both for the candidate's size and
                // as the origin of the translation delta.
                global::Rhino.Geometry.BoundingBox boundingBox = RhinoObjectUtils.GetWorldBoundingBox(cargoObject);
                if ( !boundingBox.IsValid ) {
                    continue;
                }

                double width = boundingBox.Max.X - boundingBox.Min.X;
                double height = boundingBox.Max.Y - boundingBox.Min.Y;
                if ( width <= tolerance || height <= tolerance ) {
                    continue;
                }

                CargoLayoutCandidate layoutCandidate = new CargoLayoutCandidate(item.Id, width, height);
                cargoLayoutObjects.Add(new CargoLayoutObject(cargoObject, boundingBox, layoutCandidate));
            }

            return cargoLayoutObjects;
        }

        /// <summary>
        /// Visible objects are added first, so an id present in both lists keeps its visible entry.
        /// </summary>
        private static Dictionary<Guid, CargoLayoutObject> BuildCargoLayoutObjectLookup(IReadOnlyList<CargoLayoutObject> visibleCargoLayoutObjects, IReadOnlyList<CargoLayoutObject> hiddenCargoLayoutObjects) {
            Dictionary<Guid, CargoLayoutObject> cargoLayoutObjectById = new Dictionary<Guid, CargoLayoutObject> { };
            AddCargoLayoutObjectsToLookup(cargoLayoutObjectById, visibleCargoLayoutObjects);
            AddCargoLayoutObjectsToLookup(cargoLayoutObjectById, hiddenCargoLayoutObjects);
            return cargoLayoutObjectById;
        }

        private static void AddCargoLayoutObjectsToLookup(IDictionary<Guid, CargoLayoutObject> cargoLayoutObjectById, IEnumerable<CargoLayoutObject> cargoLayoutObjects) {
            foreach ( CargoLayoutObject cargoLayoutObject in cargoLayoutObjects ) {
                // Later duplicates are skipped so that Dictionary.Add does not throw on a repeated
                // id.
                if ( cargoLayoutObjectById.ContainsKey(cargoLayoutObject.LayoutCandidate.Id) ) {
                    continue;
                }

                cargoLayoutObjectById.Add(cargoLayoutObject.LayoutCandidate.Id, cargoLayoutObject);
            }
        }

        /// <summary>
        /// Pairs the document instance with the box measured at collection time and the candidate
        /// sent to the planner, so each placement can be mapped back to the object to move.
        /// </summary>
        private sealed class CargoLayoutObject {

            public CargoLayoutObject(InstanceObject cargoObject, global::Rhino.Geometry.BoundingBox cargoBoundingBox, CargoLayoutCandidate layoutCandidate) {
                CargoObject = cargoObject;
                CargoBoundingBox = cargoBoundingBox;
                LayoutCandidate = layoutCandidate;
            }

            public InstanceObject CargoObject { get; }

            public global::Rhino.Geometry.BoundingBox CargoBoundingBox { get; }

            public CargoLayoutCandidate LayoutCandidate { get; }
        }
    }
}
