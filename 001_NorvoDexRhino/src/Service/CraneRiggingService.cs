/*
 * Finds the objects tagged as crane rigging in a Rhino document, groups them by cargo and crane
 * into a motion snapshot, and later turns that snapshot plus the current hook states into
 * per-object transforms. CaptureMotionSnapshot comes first: it resolves which cargo and partner
 * crane go with the active crane and records hoist line endpoints. SolveRiggingMotion then
 * requires a valid snapshot and exactly one hook state per involved crane. Hoist lines get their
 * own transform built from their recorded endpoints and their hook, while other parts and the
 * cargo share one follow transform. Within one solve, a set of object ids keeps any object from
 * being moved twice.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.CraneMotion;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Service.CraneRigging;
using NorvoDex.Rhino.Service.CraneMotion;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Service
{
    public sealed class CraneRiggingService : ICraneRiggingService
    {
        private readonly ICraneInfoService _craneInfoService;

        public CraneRiggingService(ICraneInfoService craneInfoService)
        {
            _craneInfoService = craneInfoService ?? throw new ArgumentNullException(nameof(craneInfoService));
        }

        /// <summary>
        /// Expected problems return Invalid or Empty snapshots instead of throwing; only a null
        /// document throws.
        /// </summary>
        public CraneRiggingMotionSnapshot CaptureMotionSnapshot(RhinoDoc doc, int activeCraneId)
        {
            if (doc == null) { throw new ArgumentNullException(nameof(doc)); }

            if (activeCraneId <= 0)
            {
                return CraneRiggingMotionSnapshot.Invalid(activeCraneId, "Active crane id must be greater than zero.");
            }

            // Collects every object that carries the crane rigging source user string; the list is
            // read twice below, once for topology and once for parts.
            List<RhinoObject> riggingObjects = BlockSelectionUtils.FindByUserStrings(
                doc,
                new Dictionary<string, string> { ["EllarixRiggingSource"] = "CraneRigging" },
                true,
                ObjectType.AnyObject).ToList();

            // Each object contributes its cargo id and crane id, with int.MinValue passed as the
            // default crane id, and the resolver decides the cargo and partner crane for the
            // active crane.
            CraneRiggingTopologyResult topology = CraneRiggingTopologyResolver.Resolve(
                activeCraneId,
                riggingObjects.Select(obj => new CraneRiggingTopologyPart(
                    RhinoObjectUtils.GetGuid(obj, "RiggingCargoId"),
                    RhinoObjectUtils.GetInt(obj, "RiggingCraneId", int.MinValue))));

            if (!topology.IsValid)
            {
                return CraneRiggingMotionSnapshot.Invalid(activeCraneId, topology.Error);
            }

            // A valid topology with no cargo id gives an Empty snapshot rather than an error.
            if (topology.CargoId == Guid.Empty)
            {
                return CraneRiggingMotionSnapshot.Empty(activeCraneId);
            }

            // A partner id of zero or less means one crane: active 3 with partner 0 gives {3}, and
            // partner 5 gives {3, 5}.
            HashSet<int> groupCraneIds = topology.PartnerCraneId <= 0
                ? new HashSet<int> { activeCraneId }
                : new HashSet<int> { activeCraneId, topology.PartnerCraneId };

            var parts = new List<RiggingPartMotionSnapshot>();
            foreach (RhinoObject obj in riggingObjects)
            {
                Guid cargoId = RhinoObjectUtils.GetGuid(obj, "RiggingCargoId");
                int craneId = RhinoObjectUtils.GetInt(obj, "RiggingCraneId", int.MinValue);
                // Objects that belong to another cargo, or to a crane outside the group, are left
                // out of the snapshot.
                if (cargoId != topology.CargoId || !groupCraneIds.Contains(craneId)) { continue; }

                bool isHoistLine = IsHoistLine(obj);
                Point3d lineStart = Point3d.Unset;
                Point3d lineEnd = Point3d.Unset;
                if (isHoistLine)
                {
                    // Any bad hoist line makes the whole snapshot invalid instead of dropping just
                    // that part.
                    if (obj.Geometry is not Curve curve)
                    {
                        return InvalidHoistLineSnapshot(activeCraneId, obj.Id, "does not contain curve geometry");
                    }

                    lineStart = curve.PointAtStart;
                    lineEnd = curve.PointAtEnd;
                    if (!lineStart.IsValid || !lineEnd.IsValid)
                    {
                        return InvalidHoistLineSnapshot(activeCraneId, obj.Id, "has invalid endpoints");
                    }

                    // A hoist line whose end heights are equal within MathUtils.IsZero is
                    // rejected; for example, start Z 12000 and end Z 12000 gives a span of 0.
                    if (MathUtils.IsZero(Math.Abs(lineStart.Z - lineEnd.Z)))
                    {
                        return InvalidHoistLineSnapshot(activeCraneId, obj.Id, "must have a positive vertical span");
                    }
                }

                // Non-hoist parts keep Unset endpoints because only hoist lines use their
                // endpoints when solving.
                parts.Add(new RiggingPartMotionSnapshot(obj.Id, craneId, cargoId, isHoistLine, lineStart, lineEnd));
            }

            return new CraneRiggingMotionSnapshot(activeCraneId, topology.PartnerCraneId, topology.CargoId, parts);
        }

        public IReadOnlyList<ObjectMotion> SolveRiggingMotion(CraneRiggingMotionSnapshot snapshot, IReadOnlyList<CraneHookState> hooks, RiggingMoveAngle moveAngle, bool keepRigAtCurrentHeight)
        {
            if (snapshot == null) { throw new ArgumentNullException(nameof(snapshot)); }
            if (hooks == null) { throw new ArgumentNullException(nameof(hooks)); }
            if (!snapshot.IsValid) { throw new InvalidOperationException(snapshot.ValidationError); }

            // After validation the dictionary holds the active id and, in tandem, the partner id,
            // so the indexers below find their keys.
            IReadOnlyDictionary<int, CraneHookState> hooksById = ValidateHookSet(snapshot, hooks);
            CraneHookState activeHook = hooksById[snapshot.ActiveCraneId];

            if (snapshot.IsTandem)
            {
                CraneHookState partnerHook = hooksById[snapshot.PartnerCraneId];
                return SolveTandemRiggingMotion(snapshot, activeHook, partnerHook, keepRigAtCurrentHeight);
            }

            // moveAngle is used only on this single-crane path; the tandem path resolves its
            // transform from the two hooks alone.
            Transform vectorTransform = RiggingMotionTransformResolver.ResolveSingle(activeHook, moveAngle, keepRigAtCurrentHeight);
            var result = new List<ObjectMotion>();
            var seen = new HashSet<Guid>();
            // Parts are added before the cargo, and the shared seen set keeps the cargo from being
            // added again if its id already came through a part.
            AppendHookMotions(snapshot.Parts, activeHook, vectorTransform, keepRigAtCurrentHeight, result, seen);
            AppendCargoMotion(snapshot.CargoObjectId, vectorTransform, result, seen);
            return result;
        }

        private static IReadOnlyList<ObjectMotion> SolveTandemRiggingMotion(
            CraneRiggingMotionSnapshot snapshot,
            CraneHookState primaryHook,
            CraneHookState partnerHook,
            bool keepRigAtCurrentHeight)
        {
            var result = new List<ObjectMotion>();
            var seen = new HashSet<Guid>();
            // One transform moves both cranes' parts and the cargo, and the shared vertical shift
            // lowers both hoist lines by the same amount.
            Transform transform = RiggingMotionTransformResolver.ResolveTandem(primaryHook, partnerHook, keepRigAtCurrentHeight);
            double tandemShift = RiggingMotionTransformResolver.ResolveTandemVerticalShift(primaryHook, partnerHook, keepRigAtCurrentHeight);

            // This check comes after resolving the transforms, so the resolver calls run even when
            // the snapshot has no cargo.
            if (snapshot.CargoObjectId == Guid.Empty)
            {
                throw new InvalidOperationException("Tandem movement requires one cargo shared by both cranes.");
            }

            AppendHookMotions(snapshot.Parts, primaryHook, transform, keepRigAtCurrentHeight, result, seen, tandemShift);
            AppendHookMotions(snapshot.Parts, partnerHook, transform, keepRigAtCurrentHeight, result, seen, tandemShift);
            AppendCargoMotion(snapshot.CargoObjectId, transform, result, seen);
            return result;
        }

        private static void AppendHookMotions(
            IReadOnlyList<RiggingPartMotionSnapshot> parts,
            CraneHookState hook,
            Transform followTransform,
            bool keepRigAtCurrentHeight,
            List<ObjectMotion> result,
            HashSet<Guid> seen,
            double? hoistLowerShiftZ = null)
        {
            // Parts are filtered by the hook's crane id, so each tandem pass handles only its own
            // crane's parts.
            foreach (RiggingPartMotionSnapshot part in parts.Where(part => part.CraneId == hook.CraneId))
            {
                Transform transform = part.IsHoistLine
                    ? BuildHoistLineTransform(part, hook, keepRigAtCurrentHeight, hoistLowerShiftZ)
                    : followTransform;

                // Identity transforms, empty ids and ids already in seen are skipped, because
                // seen.Add returns false for an id that was added before.
                if (transform.IsIdentity || part.ObjectId == Guid.Empty || !seen.Add(part.ObjectId)) { continue; }
                result.Add(new ObjectMotion(part.ObjectId, transform));
            }
        }

        private static void AppendCargoMotion(
            Guid cargoId,
            Transform transform,
            List<ObjectMotion> result,
            HashSet<Guid> seen)
        {
            // The cargo follows the same skip rules as rigging parts, so an identity transform or
            // an already-moved cargo adds no motion.
            if (cargoId == Guid.Empty || transform.IsIdentity || !seen.Add(cargoId)) { return; }
            result.Add(new ObjectMotion(cargoId, transform));
        }

        private static Transform BuildHoistLineTransform(
            RiggingPartMotionSnapshot hoistLine,
            CraneHookState hook,
            bool keepRigAtCurrentHeight,
            double? lowerShiftZOverride)
        {
            // A given override always wins; otherwise the shift is 0 when keeping height, or the
            // hook's Z change, e.g. HookStart.Z 10000 and HookEnd.Z 9500 give -500.
            double lowerShiftZ = lowerShiftZOverride ?? (keepRigAtCurrentHeight ? 0.0 : hook.HookEnd.Z - hook.HookStart.Z);
            return RiggingMotionTransformResolver.ResolveHoistLine(hoistLine.LineStart, hoistLine.LineEnd, hook, lowerShiftZ);
        }

        private static IReadOnlyDictionary<int, CraneHookState> ValidateHookSet(
            CraneRiggingMotionSnapshot snapshot,
            IReadOnlyList<CraneHookState> hooks)
        {
            // The snapshot's crane ids are checked before the hooks, so an inconsistent snapshot
            // throws even when the hooks look fine.
            if (snapshot.ActiveCraneId <= 0)
            {
                throw new InvalidOperationException("The rigging snapshot has no valid active crane.");
            }

            if (snapshot.PartnerCraneId < 0)
            {
                throw new InvalidOperationException("The rigging snapshot has no valid partner crane.");
            }

            if (snapshot.IsTandem && snapshot.PartnerCraneId == snapshot.ActiveCraneId)
            {
                throw new InvalidOperationException("The active and partner crane ids must be different.");
            }

            HashSet<int> expectedIds = snapshot.IsTandem
                ? new HashSet<int>(2) { snapshot.ActiveCraneId, snapshot.PartnerCraneId }
                : new HashSet<int>(1) { snapshot.ActiveCraneId };
            // The count check alone cannot catch duplicates; for cranes 2 and 7, hooks [2, 2] pass
            // the count and the second 2 is then rejected by ContainsKey.
            if (hooks.Count != expectedIds.Count)
            {
                throw new InvalidOperationException("The hook states do not match the cranes in the rigging snapshot.");
            }

            var hooksById = new Dictionary<int, CraneHookState>(expectedIds.Count);
            foreach (CraneHookState hook in hooks)
            {
                if (hook == null
                    || !expectedIds.Contains(hook.CraneId)
                    || !hook.HookStart.IsValid
                    || !hook.HookEnd.IsValid
                    || hooksById.ContainsKey(hook.CraneId))
                {
                    throw new InvalidOperationException("The hook states do not match the cranes in the rigging snapshot.");
                }

                hooksById.Add(hook.CraneId, hook);
            }

            return hooksById;
        }

        /// <summary>
        /// Produces messages such as "Hoist line '&lt;id&gt;' has invalid endpoints." for the three
        /// hoist line checks.
        /// </summary>
        private static CraneRiggingMotionSnapshot InvalidHoistLineSnapshot(int activeCraneId, Guid objectId, string reason)
        {
            return CraneRiggingMotionSnapshot.Invalid(activeCraneId, $"Hoist line '{objectId}' {reason}.");
        }

        /// <summary>
        /// Returns false without searching for a null document or an empty cargo id.
        /// </summary>
        public bool HasRigging(RhinoDoc doc, Guid cargoId)
        {
            if (doc is null || cargoId == Guid.Empty) { return false; }
            return RiggingObjectQuery.FindByCargoId(doc, cargoId).Any();
        }

        /// <summary>
        /// Crane ids of zero or less return false without searching, matching the positive-id rule
        /// used for the active crane.
        /// </summary>
        public bool HasRiggingForCrane(RhinoDoc doc, int craneId)
        {
            if (doc is null || craneId <= 0) { return false; }
            return GetRiggingObjectsByCraneId(doc, craneId).Any();
        }

        /// <summary>
        /// Filters on the rigging source tag and on the crane id written as its decimal string,
        /// both passed in one user string dictionary.
        /// </summary>
        private static IEnumerable<RhinoObject> GetRiggingObjectsByCraneId(RhinoDoc doc, int craneId)
        {
            return BlockSelectionUtils.FindByUserStrings(doc,
                new Dictionary<string, string>
                {
                    ["EllarixRiggingSource"] = "CraneRigging",
                    ["RiggingCraneId"] = craneId.ToString()
                },
                true,
                ObjectType.AnyObject);
        }

        /// <summary>
        /// Uses an ordinal, case-sensitive match, so any other value or casing counts as a part
        /// that follows the shared transform.
        /// </summary>
        private static bool IsHoistLine(RhinoObject obj)
        {
            return string.Equals(
                obj.Attributes.GetUserString("RiggingPartType"),
                "HoistLine",
                StringComparison.Ordinal);
        }
    }
}
