/*
 * Moves and turns block objects in a Rhino document in six ways. It can stack a selection into a
 * column, swap objects across the group's centre line, turn a group a quarter turn, step cargo
 * between deck heights, set unloaded cargo onto a given deck, and settle objects onto the mass
 * blocks beneath them. Each operation first reads world bounding boxes and drops objects whose box
 * is invalid. It then builds a translation or rotation from the box extents and applies it with
 * doc.Objects.Transform, passing true so the original is replaced. Boxes are read before any
 * object moves, and only MoveUnloadCargo uses the injected cargo service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Models;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Service
{
    /// <summary>
    /// Provides services for transforming and distributing cargo objects within a Rhino document.
    /// </summary>
    public class CargoTransformationService : ICargoTransformationService
    {
        /// <summary>
        /// Required dependency: the constructor rejects null, so later calls can use it without
        /// checks.
        /// </summary>
        private readonly ICargoService _cargoService;

        /// <summary>
        /// Initializes a new instance of the <see cref="CargoTransformationService"/> class.
        /// </summary>
        /// <param name="cargoService">The cargo service used to retrieve cargo mass and information.</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="cargoService"/> is null.</exception>
        public CargoTransformationService(ICargoService cargoService)
        {
            _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
        }

        /// <summary>
        /// Builds a column on the first object. Each later object gets its left edge (min X) and Y
        /// centre aligned to the anchor, and its bottom placed on the running top. Example: the
        /// anchor spans Z 0..2 and the next object spans Z 5..8. deltaZ = 2 - 5 = -3, so it moves
        /// to 2..5, and the next object starts at 5.
        /// </summary>
        public void DistributeStack(RhinoDoc doc, List<ObjRef> selections, bool isPreSelected)
        {
            var tol = doc.ModelAbsoluteTolerance;
            
            // Objects that cannot be resolved or have an invalid box are dropped here, so the
            // indices below refer to this filtered list.
            var objectsWithBoxes = selections
                .Select(item => new
                {
                    Obj = item.Object(),
                    BBox = RhinoObjectUtils.GetWorldBoundingBox(item.Object(), skipHidden: false)
                })
                .Where(item => item.Obj != null && item.BBox.IsValid)
                .ToList();

            // Only a pre-selected set is sorted by min X, which makes the leftmost object the
            // anchor. Otherwise the pick order sets both the anchor and the stacking order.
            if (isPreSelected)
            {
                objectsWithBoxes = objectsWithBoxes.OrderBy(item => item.BBox.Min.X).ToList();
            }

            // Checked after filtering, because a single object has nothing to be stacked on.
            if (objectsWithBoxes.Count < 2)
            {
                Logger.Warn("No valid objects to stack.");
                return;
            }

            var anchorBox = objectsWithBoxes[0].BBox;
            // Holds the anchor's min X, the left edge that every later object is aligned to.
            var anchorHigh = anchorBox.Min.X;

            var anchorMidY = 0.5 * (anchorBox.Min.Y + anchorBox.Max.Y);
            var anchorMaxZ = anchorBox.Max.Z;

            for (var n = 1; n < objectsWithBoxes.Count; n++)
            {
                var item = objectsWithBoxes[n];
                var bbox = item.BBox;

                var currentMinZ = bbox.Min.Z;
                var currentHeight = bbox.Max.Z - bbox.Min.Z;

                var deltaZ = anchorMaxZ - currentMinZ;
                var deltaHigh = anchorHigh - bbox.Min.X;
                var currentMidY = 0.5 * (bbox.Min.Y + bbox.Max.Y);
                var deltaY = anchorMidY - currentMidY;

                // Objects already within tolerance on all three axes are not transformed, but the
                // column top still advances below.
                if (Math.Abs(deltaHigh) > tol || Math.Abs(deltaY) > tol || Math.Abs(deltaZ) > tol)
                {
                    var transform = Transform.Translation(deltaHigh, deltaY, deltaZ);
                    doc.Objects.Transform(item.Obj, transform, true);
                }

                // Uses the height measured before the move. A pure translation keeps the height
                // unchanged, so the running top stays correct whether or not the object moved.
                anchorMaxZ += currentHeight;
            }

            Logger.Info($"Stacked {objectsWithBoxes.Count} objects");
        }

        /// <summary>
        /// Swaps each object to the opposite side of the group's centre line and turns it 180
        /// degrees about Z around its own box centre. isMirrorByXAxis selects a line parallel to X,
        /// which moves objects in Y. Otherwise the line is parallel to Y and objects move in X.
        /// </summary>
        public void MirrorOnAxis(RhinoDoc doc, List<ObjRef> selections, bool isMirrorByXAxis)
        {
            var objectsWithBoxes = selections
                .Select(itemObj => new
                {
                    Obj = itemObj.Object(),
                    BBox = RhinoObjectUtils.GetWorldBoundingBox(itemObj.Object(), skipHidden: false)
                })
                .Where(item => item.Obj != null && item.BBox.IsValid)
                .ToList();

            if (objectsWithBoxes.Count < 2)
            {
                Logger.Warn("Need at least 2 valid objects!");
                return;
            }

            // Extents of the union of all valid boxes. Each branch uses only the pair for its own
            // axis.
            var overallMinX = objectsWithBoxes.Min(item => item.BBox.Min.X);
            var overallMaxX = objectsWithBoxes.Max(item => item.BBox.Max.X);
            var overallMinY = objectsWithBoxes.Min(item => item.BBox.Min.Y);
            var overallMaxY = objectsWithBoxes.Max(item => item.BBox.Max.Y);
            
            if (isMirrorByXAxis)
            {
                var centerY = 0.5 * (overallMinY + overallMaxY);

                foreach (var item in objectsWithBoxes)
                {
                    var objCenterY = 0.5 * (item.BBox.Min.Y + item.BBox.Max.Y);

                    // Equals 2 * (centerY - objCenterY), which reflects the object's centre across
                    // the line. Example: the group spans Y 0..10, so centerY is 5. An object
                    // centred at 2 gets d = 6 and ends up centred at 8.
                    var d = 2.0 * centerY - objCenterY - objCenterY;

                    var translate = Transform.Translation(0, d, 0);
                    var rotate = Transform.Rotation(RhinoMath.ToRadians(180), Vector3d.ZAxis, item.BBox.Center);

                    // RhinoCommon applies the right-hand transform first. The rotation about the
                    // box centre leaves that centre in place, and the translation then moves it to
                    // the reflected position. Turning 180 degrees keeps the geometry's handedness
                    // instead of producing a true mirror image.
                    doc.Objects.Transform(item.Obj, translate * rotate, true);
                }
                
                Logger.Debug($"Mirror-translate on Xaxis. Center line y = {centerY:0.##} mm.");
            }
            else
            {
                var centerX = 0.5 * (overallMinX + overallMaxX);
                
                foreach (var item in objectsWithBoxes)
                {
                    var objCenterX = 0.5 * (item.BBox.Min.X + item.BBox.Max.X);
                    // Same reflection along X: a group spanning X 0..20 with an object centred at
                    // 15 gives d = 20 - 30 = -10, so the object is centred at 5.
                    var d = 2.0 * centerX - objCenterX - objCenterX;
                    
                    var translate = Transform.Translation(d, 0, 0);
                    var rotate = Transform.Rotation(RhinoMath.ToRadians(180), Vector3d.ZAxis, item.BBox.Center);
                    
                    doc.Objects.Transform(item.Obj, translate * rotate, true);
                }
                Logger.Debug($"Mirror-translate on Yaxis. Center line x = {centerX:0.##} mm");
            }
        }

        /// <summary>
        /// Turns the whole selection as one rigid group by -90 degrees about Z (clockwise seen from
        /// above) around the centre of the combined box.
        /// </summary>
        public void Rotate90(RhinoDoc doc, List<ObjRef> selections)
        {
            var objectsWithBoxes = selections
                .Select(itemObj => new
                {
                    Obj = itemObj.Object(),
                    BBox = RhinoObjectUtils.GetWorldBoundingBox(itemObj.Object(), skipHidden: false)
                })
                .Where(item => item.Obj != null && item.BBox.IsValid)
                .ToList();

            // A single object is enough here; it turns about its own box centre.
            if (objectsWithBoxes.Count < 1)
            {
                Logger.Warn("Need at least 1 valid objects!");
                return;
            }

            var bbox = objectsWithBoxes[0].BBox;

            // BoundingBox is a struct, so the union grows a copy and the box stored in the list
            // stays unchanged.
            for (var i = 1; i < objectsWithBoxes.Count; i++)
            {
                bbox.Union(objectsWithBoxes[i].BBox);
            }

            if (!bbox.IsValid)
            {
                Logger.Warn("Union bounding box is invalid!");
                return;
            }

            var center = bbox.Center;
            
            // 按 bbox.Center 旋转选中对象
            foreach (var item in objectsWithBoxes)
            {
                // The same rotation is rebuilt on each pass; it depends only on the shared centre.
                var rotateToXY = Transform.Rotation(
                    -0.5 * Math.PI, // -90(deg) to rad
                    Vector3d.ZAxis,
                    center);

                doc.Objects.Transform(
                    item.Obj,
                    rotateToXY,
                    true);
            }
        }

        /// <summary>
        /// Raises each selected block instance by the distance from its bottom to a deck height
        /// chosen by MathUtils.HigherThan. Returns early when the document has no deck heights.
        /// </summary>
        public void MoveCargoUp(RhinoDoc doc, List<ObjRef> selections)
        {
            var deckHeights = doc.GetVesselDecks().ToList();
            if (deckHeights.Count == 0) return;

            var movedCount = 0;
            
            foreach (var objRef in selections)
            {
                var rhinoObj = doc.Objects.FindId(objRef.ObjectId);

                // Only block instances are moved; every other kind of selected object is skipped
                // silently.
                if (rhinoObj is not InstanceObject inst) continue;
                
                var bbox = RhinoObjectUtils.GetWorldBoundingBox(inst, skipHidden: false);
                if (!bbox.IsValid) continue;

                var minZ = bbox.Min.Z;
                var targetZ = MathUtils.HigherThan(deckHeights, minZ, false);

                if (!targetZ.HasValue) continue;
                // An object whose bottom is already above the highest deck stays where it is, even
                // when a target was found.
                if (minZ > deckHeights.Max()) continue;
                
                // Example: a target deck at 6 and a bottom at 3.5 give a lift of +2.5.
                var distance = targetZ.Value - minZ;
                var translate = Transform.Translation(0, 0, distance);
                    
                doc.Objects.Transform(objRef, translate, true);
                movedCount++;
            }

            Logger.Info($"Moved {movedCount} cargos up");
        }

        /// <summary>
        /// Counterpart of MoveCargoUp: lowers each block instance to the deck height chosen by
        /// MathUtils.LowerThan.
        /// </summary>
        public void MoveCargoDown(RhinoDoc doc,List<ObjRef> selections)
        {
            var deckHeights = doc.GetVesselDecks().ToList();
            if (deckHeights.Count == 0) return;

            var movedCount = 0;
            
            foreach (var objRef in selections)
            {
                var rhinoObj = doc.Objects.FindId(objRef.ObjectId);

                if (rhinoObj is not InstanceObject inst) continue;
                
                var bbox = RhinoObjectUtils.GetWorldBoundingBox(inst, skipHidden: false);
                if (!bbox.IsValid) continue;

                var minZ = bbox.Min.Z;
                var targetZ = MathUtils.LowerThan(deckHeights, minZ, false);

                if (!targetZ.HasValue) continue;
                // An object whose bottom is already below the lowest deck is not moved.
                if (minZ < deckHeights.Min()) continue;
                
                var distance = targetZ.Value - minZ;
                var translate = Transform.Translation(0, 0, distance);
                    
                doc.Objects.Transform(objRef, translate, true);
                movedCount++;
            }

            Logger.Info($"Moved {movedCount} cargos down");    
        }

        /// <summary>
        /// Scans the whole document rather than a selection. Every valid cargo block not marked
        /// Loaded has its bottom set to deckHeight.
        /// </summary>
        public void MoveUnloadCargo(RhinoDoc doc, double deckHeight)
        {
            // Only blocks that match every key in CargoKeys are returned.
            var insts = BlockSelectionUtils.FindBlockMatchAllKeys(doc, BlockSelectionUtils.CargoKeys);

            if (insts.Count == 0) return;

            var movedCount = 0;
            
            foreach (var inst in insts)
            {
                if (inst is not { } obj) continue;
                if (!_cargoService.IsValidCargo(doc, obj)) continue;
                
                var mass = _cargoService.GetCargo(doc, inst);
                // Loaded cargo is left in place.
                if (mass.Loaded) continue;
                
                var bbox = RhinoObjectUtils.GetWorldBoundingBox(inst, skipHidden: false);
                if (!bbox.IsValid) continue;

                // Can be positive or negative, so cargo below the deck is raised and cargo above
                // it is lowered. Objects within tolerance are skipped.
                var delta = deckHeight - bbox.Min.Z;
                if (Math.Abs(delta) <= doc.ModelAbsoluteTolerance) continue;

                var transform = Transform.Translation(0, 0, delta);
                
                doc.Objects.Transform(obj, transform, true);
                movedCount++;
            }

            Logger.Info($"Move {movedCount} to level {deckHeight}");
        }

        /// <summary>
        /// Applies gravity-like movement to the specified objects, placing them on top of any overlapping objects along the Z axis,
        /// ensuring they do not penetrate existing geometry in the document.
        /// </summary>
        /// <param name="doc">The current Rhino document.</param>
        /// <param name="selections">List of <see cref="RhinoObject"/>s to apply gravity movement.</param>
    public int MoveByGravity(RhinoDoc doc, List<RhinoObject> selections, double floorZ, double clearance = 0.10)
        {
            // Places each target's bottom at clearance above the highest top among the mass blocks
            // that overlap it in XY and lie at or below its bottom. With no such block, floorZ is
            // used. Returns how many objects moved.
            if (selections.Count == 0)
            {
                Logger.Warn("Gravity apply with invalid parameters!");
                return 0;
            }

            // The 1e-6 floor keeps some slack in the comparisons even when the model tolerance is
            // zero.
            var tol = Math.Max(doc.ModelAbsoluteTolerance, 1e-6);
            // A negative clearance is clamped to zero, so an object is never sunk into its
            // support.
            clearance = Math.Max(0.0, clearance);

            // 固定对象（排除集合）
            var fixedSelections = selections
                .Where(o => o is not null)
                .Select(o => (Obj: o, BBox:  RhinoObjectUtils.GetWorldBoundingBox(o, skipHidden: false)))
                .Where(x => x.BBox.IsValid)
                .ToList();

            if (fixedSelections.Count == 0) return 0;

            // Targets are excluded from the candidates, so an object never rests on itself or on
            // another selected object.
            var targetIds = new HashSet<Guid>(
                fixedSelections.Select(x => x.Obj.Id)
            );

            // 扫描场景中可能阻挡的候选（质量块，排除目标对象）
            var candidates = BlockSelectionUtils.FindBlockMatchAnyKeys(doc, BlockSelectionUtils.AnyMassBlockKeys, SearchScope.Both)
                .Where(o => o is not null && !targetIds.Contains(o.Id))
                .Select(o => new
                {
                    Obj = o,
                    BBox = RhinoObjectUtils.GetWorldBoundingBox(o, skipHidden: false)
                })
                .Where(x => x.BBox.IsValid)
                .ToList();

            var movedCount = 0;

            // 重力结果
            foreach (var item in fixedSelections)
            {
                // Starts at the floor; supports can only raise the target height, so a block whose
                // top is below floorZ has no effect.
                var targetZ = floorZ;

                // 找到与目标对象在XY面有重叠体积的候选物
                foreach (var c in candidates)
                {
                    // Counts boxes whose X and Y ranges overlap or fall within tol of each other.
                    if (!OverlapsXY(item.BBox, c.BBox, tol))
                        continue;

                    // 只让“低于或等于该对象当前底面附近”的物体成为支撑，防止悬桥式挤压造成浮动错觉
                    if (c.BBox.Max.Z <= item.BBox.Min.Z + tol)
                    {
                        // The highest qualifying top wins. Example: floor 0, supports topping at
                        // 1.2 and 2.0, object bottom at 5, clearance 0.1. targetZ is 2.0, the
                        // desired bottom is 2.1, and deltaZ is -2.9.
                        targetZ = Math.Max(targetZ, c.BBox.Max.Z);
                    }
                }

                var desiredMinZ = targetZ + clearance;
                var deltaZ = desiredMinZ - item.BBox.Min.Z;
                // deltaZ can also be positive, which lifts an object that sits lower than its
                // support plus clearance.
                if (Math.Abs(deltaZ) <= tol) continue;
                    
                var transform = Transform.Translation(0, 0, deltaZ);
                doc.Objects.Transform(item.Obj, transform, true);
                    
                movedCount++;
            }
            
            return movedCount;
        }
        
        /// <summary>
        /// Determines whether two bounding boxes intersect in the XY plane.
        /// </summary>
        /// <param name="a">The first bounding box.</param>
        /// <param name="b">The second bounding box.</param>
        /// <param name="tol">The spatial tolerance for intersection test.</param>
        /// <returns>
        /// True if boxes overlap in X and Y, otherwise false.
        /// </returns>
        private static bool OverlapsXY(BoundingBox a, BoundingBox b, double tol)
        {
            // Boxes are apart only when a gap larger than tol separates them on X or on Y. Any
            // other layout, including touching edges, counts as an overlap.
            if (a.Max.X < b.Min.X - tol) return false;
            if (b.Max.X < a.Min.X - tol) return false;
            if (a.Max.Y < b.Min.Y - tol) return false;
            return !(b.Max.Y < a.Min.Y - tol);
        }
    }
}
