/*
 * Plans how to turn a selected cargo to an absolute heading about the vertical axis, producing one
 * list of object motions for the cargo, its rigging and, in a tandem lift, both cranes. Plan
 * validates the document, cargo and rigging parts, resolves the crane from the parts' user data,
 * captures a rigging snapshot and checks it against the selection, then derives the heading change
 * from the cargo's current local X heading. A single-crane lift rigidly rotates cargo and rigging
 * about the sheave point; a tandem lift asks the solver for both cranes' motions, builds their
 * transforms and re-solves the rigging at the new hook states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.CraneMotion;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Service.CraneMotion;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Service.CraneRigging
{
    /// <summary>
    /// Computes the coordinated crane motion for placing a selected cargo at an
    /// absolute angle. Rigging objects are included in the plan, so callers can
    /// apply every object together.
    /// </summary>
    internal sealed class CargoAngleMotionPlanner
    {
        /// <summary>
        /// Supplies crane geometry and current swing, luffing and sheave point by id, for the
        /// resolved crane and, in tandem, its partner.
        /// </summary>
        private readonly ICraneInfoService _craneInfoService;
        /// <summary>
        /// Captures the rigging snapshot before planning and, in tandem, solves the rigging motion
        /// for the new hook states.
        /// </summary>
        private readonly ICraneRiggingService _craneRiggingService;
        private readonly ITandemCargoAngleSolver _tandemCargoAngleSolver;

        public CargoAngleMotionPlanner(
            ICraneInfoService craneInfoService,
            ICraneRiggingService craneRiggingService,
            ITandemCargoAngleSolver tandemCargoAngleSolver)
        {
            _craneInfoService = craneInfoService
                                ?? throw new ArgumentNullException(nameof(craneInfoService));
            _craneRiggingService = craneRiggingService
                                  ?? throw new ArgumentNullException(nameof(craneRiggingService));
            _tandemCargoAngleSolver = tandemCargoAngleSolver
                                      ?? throw new ArgumentNullException(nameof(tandemCargoAngleSolver));
        }

        /// <summary>
        /// Every expected problem comes back as a failed plan, not an exception; only
        /// ArgumentException and InvalidOperationException raised while planning are turned into
        /// failures, and other exceptions propagate.
        /// </summary>
        public CargoAngleMotionPlan Plan(RhinoDoc doc, Guid cargoId, double targetAngleDeg)
        {
            if (doc == null)
                return CargoAngleMotionPlan.Failed("Document is not available.");

            if (cargoId == Guid.Empty)
                return CargoAngleMotionPlan.Failed("Selected cargo is not available.");

            if (!MathUtils.IsFinite(targetAngleDeg))
                return CargoAngleMotionPlan.Failed("Cargo angle must be finite.");

            RhinoObject cargoObject = doc.Objects.FindId(cargoId);
            if (cargoObject is not InstanceObject cargo || cargoObject.IsDeleted)
                return CargoAngleMotionPlan.Failed("Selected cargo is no longer available.");

            // This count is compared with the snapshot below, so a snapshot that misses any part
            // linked to the cargo is rejected.
            List<RhinoObject> riggingParts = RiggingObjectQuery.FindByCargoId(doc, cargoId).ToList();
            if (riggingParts.Count == 0)
                return CargoAngleMotionPlan.Failed("No rigging found for the selected cargo.");

            // The resolver returns the lowest of at most two crane ids, and the snapshot captured
            // for it supplies the partner id in a tandem lift.
            if (!RiggingCraneIdResolver.TryResolveActiveCraneId(riggingParts, out int craneId, out string craneError))
                return CargoAngleMotionPlan.Failed(craneError);

            CraneRiggingMotionSnapshot snapshot = _craneRiggingService.CaptureMotionSnapshot(doc, craneId);
            if (!snapshot.IsValid)
                return CargoAngleMotionPlan.Failed(snapshot.ValidationError);

            // The crane's snapshot must describe the same cargo the user picked, otherwise the
            // motions would move a different rig.
            if (snapshot.CargoObjectId != cargoId)
                return CargoAngleMotionPlan.Failed("Resolved rigging snapshot does not match the selected cargo.");

            if (snapshot.Parts.Count != riggingParts.Count)
                return CargoAngleMotionPlan.Failed(
                    "Resolved rigging snapshot does not include every selected rigging part.");

            CraneInfo? crane = _craneInfoService.FindCraneById(doc, craneId);
            // Comparing with true rejects both a missing crane and an invalid sheave point,
            // because a null crane makes the expression null rather than false.
            if (crane?.CurrentSheavePoint.IsValid != true)
                return CargoAngleMotionPlan.Failed($"Current sheave point is not available for crane {craneId}.");

            double currentHeadingDeg =
                RhinoObjectUtils.GetLocalXAxisHeadingDegrees(cargo);

            // The zero check below works on this normalized difference, so no motion is planned
            // when the target and current heading already agree.
            double deltaAngleDeg =
                MathUtils.NormalizeAngleDegrees(targetAngleDeg - currentHeadingDeg);

            if (MathUtils.IsZero(deltaAngleDeg))
            {
                // A zero change returns a NoChange plan carrying the part count and target, not a
                // Ready plan with identity transforms.
                return CargoAngleMotionPlan.NoChange(
                    $"Rigging is already at {targetAngleDeg:0.##}°.",
                    riggingParts.Count,
                    targetAngleDeg);
            }

            // Failures from geometry or solver calls in either path surface as exceptions; the
            // type filter turns their messages into a failed plan.
            try
            {
                return snapshot.IsTandem
                    ? PlanTandem(doc, riggingParts.Count, snapshot, crane, targetAngleDeg, deltaAngleDeg)
                    : PlanSingle(riggingParts.Count, snapshot, crane, targetAngleDeg, deltaAngleDeg);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return CargoAngleMotionPlan.Failed(ex.Message);
            }
        }

        /// <summary>
        /// Applies one rigid rotation about the vertical line through the crane's current sheave
        /// point to the cargo and every snapshot part, so the whole rig turns under the hook while
        /// the crane itself does not move. The cargo motion comes first, then the parts in snapshot
        /// order.
        /// </summary>
        private static CargoAngleMotionPlan PlanSingle(
            int riggingPartCount,
            CraneRiggingMotionSnapshot snapshot,
            CraneInfo crane,
            double targetAngleDeg,
            double deltaAngleDeg)
        {
            // Rhino's rotation takes radians, so the degree change is converted; rotating about
            // the sheave point keeps the hook position fixed.
            Transform rotation = Transform.Rotation(
                MathUtils.AngleToRadians(deltaAngleDeg),
                Vector3d.ZAxis,
                crane.CurrentSheavePoint);

            var motions = new List<ObjectMotion>(snapshot.Parts.Count + 1)
            {
                new ObjectMotion(snapshot.CargoObjectId, rotation)
            };

            motions.AddRange(snapshot.Parts.Select(part => new ObjectMotion(
                part.ObjectId,
                rotation)));

            return CargoAngleMotionPlan.Ready(motions, riggingPartCount, targetAngleDeg, deltaAngleDeg);
        }

        /// <summary>
        /// A cargo hung between two hooks can only turn if both cranes move. The solver finds
        /// primary and partner crane motions for the angle change, each is built into transforms
        /// from that crane's starting swing, luffing and hook, and the rigging is re-solved against
        /// the two resulting hook states. A failure on either crane aborts the whole plan, and the
        /// motions are ordered primary crane, partner crane, then rigging.
        /// </summary>
        private CargoAngleMotionPlan PlanTandem(
            RhinoDoc doc,
            int riggingPartCount,
            CraneRiggingMotionSnapshot snapshot,
            CraneInfo primaryCrane,
            double targetAngleDeg,
            double deltaAngleDeg)
        {
            // Swing and luff transforms need the upper body and jib objects, which the
            // single-crane path never touches.
            if (primaryCrane.UpperBody == null || primaryCrane.Jib == null)
                return CargoAngleMotionPlan.Failed(
                    $"Crane {primaryCrane.Id} does not have movable upper-body and jib geometry.");

            CraneInfo? partnerCrane = _craneInfoService.FindCraneById(doc, snapshot.PartnerCraneId);
            if (partnerCrane?.UpperBody == null
                || partnerCrane.Jib == null
                || !partnerCrane.CurrentSheavePoint.IsValid)
            {
                return CargoAngleMotionPlan.Failed(
                    $"Crane {snapshot.PartnerCraneId} does not have valid tandem geometry.");
            }

            // Start values are captured once and reused by the solver and both builders, so every
            // step starts from the same state. LoadVector is the offset from the primary hook to
            // the partner hook; hooks at (0,0,0) and (10000,0,0) give (10000,0,0).
            var moveContext = new CraneMoveContext
            {
                PrimaryCrane = primaryCrane,
                PrimaryStartSwingDeg = primaryCrane.CurrentSwingDeg,
                PrimaryStartLuffingDeg = primaryCrane.CurrentLuffingDeg,
                PrimaryStartHook = primaryCrane.CurrentSheavePoint,

                PartnerCrane = partnerCrane,
                PartnerStartSwingDeg = partnerCrane.CurrentSwingDeg,
                PartnerStartLuffingDeg = partnerCrane.CurrentLuffingDeg,
                PartnerStartHook = partnerCrane.CurrentSheavePoint,

                LoadVector = partnerCrane.CurrentSheavePoint - primaryCrane.CurrentSheavePoint,
                RiggingSnapshot = snapshot,
                KeepRigAtCurrentHeight = true
            };

            TandemCargoAngleSolution solution = _tandemCargoAngleSolver.Solve(
                moveContext,
                deltaAngleDeg,
                doc.ModelAbsoluteTolerance);

            // The document tolerance passed to the solver above and the recorded start swing,
            // luffing and hook here define each crane's motion relative to its current pose.
            CraneMotionBuildResult primaryBuilt = CraneMotionBuilder.Build(
                doc,
                primaryCrane,
                solution.PrimaryMotion,
                moveContext.PrimaryStartSwingDeg,
                moveContext.PrimaryStartLuffingDeg,
                moveContext.PrimaryStartHook);

            // A success without a hook state still counts as failure, because the rigging solve
            // needs both hook states; an empty builder message falls back to a crane-specific one.
            if (!primaryBuilt.Success || primaryBuilt.HookState == null)
                return CargoAngleMotionPlan.Failed(string.IsNullOrEmpty(primaryBuilt.Message)
                    ? $"Crane {primaryCrane.Id} hook motion could not be resolved."
                    : primaryBuilt.Message);

            CraneMotionBuildResult partnerBuilt = CraneMotionBuilder.Build(
                doc,
                partnerCrane,
                solution.PartnerMotion,
                moveContext.PartnerStartSwingDeg,
                moveContext.PartnerStartLuffingDeg,
                moveContext.PartnerStartHook);

            if (!partnerBuilt.Success || partnerBuilt.HookState == null)
                return CargoAngleMotionPlan.Failed(string.IsNullOrEmpty(partnerBuilt.Message)
                    ? $"Crane {partnerCrane.Id} hook motion could not be resolved."
                    : partnerBuilt.Message);

            // Hook states are passed primary first, then partner.
            var hookStates = new[] { primaryBuilt.HookState, partnerBuilt.HookState };
            var motions = new List<ObjectMotion>(
                primaryBuilt.Motions.Count + partnerBuilt.Motions.Count + snapshot.Parts.Count + 1);
            motions.AddRange(primaryBuilt.Motions);
            motions.AddRange(partnerBuilt.Motions);
            // The rigging is solved with a fixed angle and at its current height, matching
            // KeepRigAtCurrentHeight in the move context given to the solver.
            motions.AddRange(_craneRiggingService.SolveRiggingMotion(
                snapshot,
                hookStates,
                RiggingMoveAngle.FixedAngle,
                keepRigAtCurrentHeight: true));

            return CargoAngleMotionPlan.Ready(motions, riggingPartCount, targetAngleDeg, deltaAngleDeg);
        }
    }
}
