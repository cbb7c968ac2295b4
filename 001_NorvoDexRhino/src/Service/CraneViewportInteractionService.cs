/*
 * Lets the user swing and luff a crane by dragging in a Rhino viewport. Enable creates a session
 * bound to one document and turns on a mouse callback. A left click on the active crane's jib
 * footprint captures a move context from the operation service. Each mouse move turns the cursor's
 * screen angle and distance into swing and luffing deltas, builds a plan from them, hides the real
 * moving objects and draws transformed copies through a display conduit. Mouse up executes the
 * last plan and reloads the crane. All mode state lives in the single _session field, and
 * TearDown, also run on document close, restores hidden objects before nulling it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Point = System.Drawing.Point;

namespace NorvoDex.Rhino.Service
{
    /// <summary>
    /// A null _session means crane mode is off, and every handler returns early in that case.
    /// </summary>
    public sealed class CraneViewportInteractionService : ICraneViewportInteractionService
    {
        /// <summary>Minimum swing change (deg) passed on to the move plan.</summary>
        private const double MinSwingStepDeg = 0.2;
        /// <summary>Minimum luffing change (deg) passed on to the move plan.</summary>
        private const double MinLuffingStepDeg = 0.2;
        /// <summary>Luffing degrees per screen pixel when cursor projection is not used.</summary>
        private const double LuffingDegPerPixel = 0.05;
        /// <summary>
        /// Below this screen distance from the pivot the swing angle from the cursor is
        /// unstable — keep the last swing.
        /// </summary>
        private const double MinPivotScreenPixels = 20.0;
        /// <summary>
        /// Upper bound for a credible projection distance (mm from swing-base XY).
        /// Beyond this the projected point is not used.
        /// </summary>
        private const double MaxProjectionDistance = 500_000.0;
        private readonly ICraneInfoService _craneInfoService;
        private readonly ICraneOperationService _craneOperationService;
        /// <summary>
        /// Created once and switched through Enabled. It forwards left-button down and up, and
        /// every mouse move, to the Try* handlers below.
        /// </summary>
        private readonly ViewportMouseCallback _mouseCallback;
        /// <summary>
        /// Enabled only while a plan with motion exists; TearDown and ClearPreview switch it off
        /// again.
        /// </summary>
        private readonly PreviewConduit _previewConduit;
        /// <summary>
        /// IsEnabled, ActiveCraneId and every mouse handler key off this being non-null.
        /// </summary>
        private CraneModeSession _session;

        public CraneViewportInteractionService(
            ICraneInfoService craneInfoService,
            ICraneOperationService craneOperationService)
        {
            _craneInfoService = craneInfoService ?? throw new ArgumentNullException(nameof(craneInfoService));
            _craneOperationService = craneOperationService ?? throw new ArgumentNullException(nameof(craneOperationService));
            _mouseCallback = new ViewportMouseCallback(this);
            _previewConduit = new PreviewConduit(this);
            // A static event, so it keeps this instance reachable until Dispose unsubscribes.
            RhinoDoc.CloseDocument += OnDocumentClose;
        }

        public event EventHandler<CraneViewportStateChangedEventArgs> StateChanged;

        public bool IsEnabled() => _session != null;

        /// <summary>
        /// Reports 0 when crane mode is off; CommitDrag also treats 0 as having no active crane.
        /// </summary>
        public int ActiveCraneId => _session?.ActiveCraneId ?? 0;

        public CraneActionResult Enable(
            RhinoDoc doc,
            int preferredCraneId = 0,
            RiggingMoveAngle moveAngle = RiggingMoveAngle.FixedAngle,
            bool keepRigAtCurrentHeight = true)
        {
            if (doc == null)
            {
                return CraneActionResult.Fail("Document is not available.");
            }

            // Loads every crane block without validity filtering, the same way TryPickCrane does.
            IReadOnlyList<CraneInfo> cranes = _craneInfoService.LoadCranes(doc, checkValidCranes: false);
            if (cranes.Count == 0)
            {
                return CraneActionResult.Fail("No crane blocks found.");
            }

            // Falls back to the first crane when no Id matches. With cranes 3 and 5 and
            // preferredCraneId 0, crane 3 becomes active.
            CraneInfo crane = cranes.FirstOrDefault(c => c.Id == preferredCraneId) ?? cranes[0];
            // Re-enabling tears down the old session first, restoring hidden objects and raising
            // "Crane mode OFF." before the ON message. Because TearDown nulls _session, the ??=
            // below always builds a fresh session for doc.
            if (_session != null)
            {
                TearDown(redraw: true);
            }

            _session ??= new CraneModeSession(doc);
            _session.MoveAngle = moveAngle;
            _session.KeepRigAtCurrentHeight = keepRigAtCurrentHeight;
            _session.ActiveCraneId = crane.Id;
            _session.Crane = crane;
            // Only the mouse callback starts here; the preview conduit stays off until PreviewPlan
            // produces a plan with motion.
            _mouseCallback.Enabled = true;
            doc.Objects.UnselectAll();
            Logger.Debug($"[Crane] Enable crane={crane.Id} moveAngle={moveAngle}");
            string message = $"Crane mode ON — Crane {crane.Id}. Drag to swing/luff.";
            RaiseStateChanged(message);
            return CraneActionResult.Ok(message);
        }

        public CraneActionResult Disable()
        {
            if (_session == null)
            {
                return CraneActionResult.Ok("Crane mode is already OFF.");
            }

            TearDown(redraw: true);
            return CraneActionResult.Ok("Crane mode OFF.");
        }

        public CraneActionResult Toggle(
            RhinoDoc doc,
            int preferredCraneId = 0,
            RiggingMoveAngle moveAngle = RiggingMoveAngle.FixedAngle,
            bool keepRigAtCurrentHeight = true)
        {
            // doc and the other arguments are used only on the enabling branch.
            return IsEnabled()
                ? Disable()
                : Enable(doc, preferredCraneId, moveAngle, keepRigAtCurrentHeight);
        }

        /// <summary>
        /// The session value is read only by BuildMoveRequest at drag start, so a change takes
        /// effect from the next drag, not the one in progress.
        /// </summary>
        public void SetMoveAngle(RiggingMoveAngle moveAngle)
        {
            if (_session == null || _session.MoveAngle == moveAngle)
            {
                return;
            }

            _session.MoveAngle = moveAngle;
            Logger.Debug($"[Crane] MoveAngle → {moveAngle} (crane {_session.ActiveCraneId}).");
        }

        /// <summary>
        /// Like SetMoveAngle, this reaches the operation service only through the request built
        /// when the next drag begins.
        /// </summary>
        public void SetKeepRigAtCurrentHeight(bool keepRigAtCurrentHeight)
        {
            if (_session == null || _session.KeepRigAtCurrentHeight == keepRigAtCurrentHeight)
            {
                return;
            }

            _session.KeepRigAtCurrentHeight = keepRigAtCurrentHeight;
            Logger.Debug($"[Crane] KeepRigAtCurrentHeight → {keepRigAtCurrentHeight} (crane {_session.ActiveCraneId}).");
        }

        /// <summary>
        /// Skips the redraw, but TearDown still raises StateChanged to listeners.
        /// </summary>
        public void Dispose()
        {
            RhinoDoc.CloseDocument -= OnDocumentClose;
            if (_session != null)
            {
                TearDown(redraw: false);
            }
        }

        /// <summary>
        /// Returns true whenever the view belongs to the session's document, so every left press
        /// there is cancelled for Rhino.
        /// </summary>
        internal bool TryHandleMouseDown(RhinoView view, Point screenPoint)
        {
            if (!IsActiveDocument(view))
            {
                return false;
            }

            // Always swallow LMB during crane mode — never let Rhino deselect/rubber-band.
            _session.MouseConsumed = true;

            // Tries the active crane first, which avoids reloading all cranes when the click is on
            // its jib.
            if (TryBeginDrag(view, screenPoint))
            {
                return true;
            }

            // This can also pick the active crane itself when its footprint was hit but Capture
            // returned null, in which case it switches to the same crane and tries again.
            if (!TryPickCrane(view, screenPoint, out CraneInfo pickedCrane))
            {
                // Clicked floor / nothing pickable: stay consumed, just clear selection.
                RaiseStateChanged("Crane mode: click crane jib to activate it.");
                view.Document.Objects.UnselectAll();
                return true;
            }

            // Non-active crane under click: switch active crane, clear stray selection,
            // and arm a drag immediately.
            Logger.Debug($"[TryHandleMouseDown] switch crane → {pickedCrane.Id}.");
            _session.ActiveCraneId = pickedCrane.Id;
            _session.Crane = pickedCrane;
            view.Document.Objects.UnselectAll();
            RaiseStateChanged($"Crane mode: active crane {pickedCrane.Id}.");
            // The result is ignored: the crane switch stands even if no drag can start.
            TryBeginDrag(view, screenPoint);
            return true;
        }

        /// <summary>
        /// Handles moves for any button, because the callback does not filter by button on move.
        /// </summary>
        internal bool TryHandleMouseMove(RhinoView view, Point screenPoint)
        {
            if (!IsActiveDocument(view))
            {
                return false;
            }

            // MouseConsumed is true only between a left press and its release in this document, so
            // hover moves pass through otherwise.
            if (!_session.IsDragging)
            {
                // Hover: swallow while consumed so nothing touches preselection.
                return _session.MouseConsumed;
            }

            // UpdateDrag reads crane.SwingBasePoint without its own check, so a missing or invalid
            // pivot skips the update here. The move is still swallowed while dragging.
            Point3d? pivot = _session.Crane?.SwingBasePoint;
            if (pivot is { IsValid: true })
            {
                UpdateDrag(view, screenPoint);
            }
            return true;
        }

        internal bool TryHandleMouseUp(RhinoView view)
        {
            if (view?.Document == null || !IsActiveDocument(view))
            {
                return false;
            }

            // Values are captured before CommitDrag, which nulls _session.Plan through
            // ClearPreview.
            bool swallow = _session.MouseConsumed || _session.IsDragging;
            bool wasDragging = _session.IsDragging;
            CraneMovePlan plan = _session.Plan;
            // CommitDrag also reloads _session.Crane, so BuildAngleStatusMessage below reads the
            // angles after execution.
            CommitDrag();

            _session.IsDragging = false;
            _session.MouseConsumed = false;
            // Needed because CommitDrag clears the preview without redrawing.
            view.Document.Views.Redraw();

            // A non-null plan here always has motion, since PreviewPlan stores only such plans.
            // Without one, the reloaded crane's current angles are reported; if the crane was not
            // found, no event is raised.
            if (wasDragging && plan?.PrimaryAngles != null)
            {
                RaiseStateChanged(
                    BuildAngleStatusMessage(),
                    plan.PrimaryAngles,
                    plan.PrimaryOverload,
                    plan.PartnerCraneId,
                    plan.PartnerAngles,
                    plan.PartnerOverload);
            }
            else if (wasDragging && _session.Crane != null)
            {
                RaiseStateChanged(
                    BuildAngleStatusMessage(),
                    new CraneAngles
                    {
                        SwingDeg = _session.Crane.CurrentSwingDeg,
                        LuffingDeg = _session.Crane.CurrentLuffingDeg,
                        DistanceMm = _session.Crane.CurrentDistanceMm
                    });
            }

            return swallow;
        }

        /// <summary>
        /// Matches on RuntimeSerialNumber, so mouse events from other open documents are ignored.
        /// </summary>
        private bool IsActiveDocument(RhinoView view)
        {
            return _session != null && view?.Document != null &&
                   _session.Doc.RuntimeSerialNumber == view.Document.RuntimeSerialNumber;
        }

        /// <summary>
        /// Mutable per-mode state. Fields are public and are written directly by the service.
        /// </summary>
        private sealed class CraneModeSession
        {
            public CraneModeSession(RhinoDoc doc)
            {
                Doc = doc;
            }

            public RhinoDoc Doc { get; }
            /// <summary>
            /// Kept in step with Crane at every assignment.
            /// </summary>
            public int ActiveCraneId;
            public CraneInfo Crane;
            public RiggingMoveAngle MoveAngle = RiggingMoveAngle.FixedAngle;
            public bool KeepRigAtCurrentHeight = true;
            public bool IsDragging;
            public bool MouseConsumed;
            /// <summary>
            /// IDs of document objects switched to Hidden while their transformed copies are drawn.
            /// ClearPreview must empty this before the session is dropped, or those objects stay
            /// hidden.
            /// </summary>
            public readonly HashSet<Guid> HiddenForPreview = new HashSet<Guid>();
            /// <summary>
            /// Screen angle of the cursor around the pivot at drag start, counterclockwise-positive
            /// because client Y is negated.
            /// </summary>
            public double StartCursorAngleDeg;
            /// <summary>
            /// Used only by the fallback luffing formula in CalculateLuffingDelta.
            /// </summary>
            public double StartScreenDistance;
            /// <summary>Last swing delta from mouse (deg). Repeated when cursor is near the pivot.</summary>
            public double LastRequestedSwingDelta;
            /// <summary>
            /// Captured once per drag. Every planned delta is relative to its start angles.
            /// </summary>
            public CraneMoveContext Context;
            /// <summary>
            /// The latest plan with motion, or null. CommitDrag executes it on mouse up.
            /// </summary>
            public CraneMovePlan Plan;
        }

        private sealed class PreviewConduit : DisplayConduit
        {
            private CraneViewportInteractionService _owner;
            public PreviewConduit(CraneViewportInteractionService owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Grows the view's bounding box to include the moved geometry, so the transformed
            /// copies are not clipped.
            /// </summary>
            protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
            {
                base.CalculateBoundingBox(e);
                if (_owner.TryGetPreviewBounds(e.RhinoDoc, out BoundingBox bbox))
                {
                    e.IncludeBoundingBox(bbox);
                }
            }

            /// <summary>
            /// Draws after the document objects, on top of the scene.
            /// </summary>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                base.PostDrawObjects(e);
                _owner.DrawPreview(e);
            }
        }

        private sealed class ViewportMouseCallback : MouseCallback
        {
            private CraneViewportInteractionService _owner;
            public ViewportMouseCallback(CraneViewportInteractionService owner)
            {
                _owner = owner;
            }

            protected override void OnMouseDown(MouseCallbackEventArgs e)
            {
                // Only the left button is handled. Cancelling keeps Rhino from selecting or
                // starting a rubber-band window.
                if (e.MouseButton == MouseButton.Left && _owner.TryHandleMouseDown(e.View, e.ViewportPoint))
                {
                    e.Cancel = true;
                }
            }

            protected override void OnMouseMove(MouseCallbackEventArgs e)
            {
                if (_owner.TryHandleMouseMove(e.View, e.ViewportPoint))
                {
                    e.Cancel = true;
                }
            }

            protected override void OnMouseUp(MouseCallbackEventArgs e)
            {
                if (e.MouseButton == MouseButton.Left && _owner.TryHandleMouseUp(e.View))
                {
                    e.Cancel = true;
                }
            }
        }

        private bool TryBeginDrag(RhinoView view, Point screenPoint)
        {
            CraneInfo crane = _session.Crane;
            // The pattern both rejects a null crane or invalid pivot and binds the pivot for later
            // use.
            if (crane?.SwingBasePoint is not { IsValid: true } pivot)
            {
                return false;
            }

            // Projects the cursor onto the horizontal plane at pivot height, so the footprint test
            // works in plan XY.
            if (!RhinoViewUtils.TryProjectToHorizontalPlane(
                    view.ActiveViewport, screenPoint, pivot.Z, out Point3d worldPoint))
            {
                return false;
            }

            if (!IsInsideFootprint(_session.Doc, crane, worldPoint))
            {
                return false;
            }

            // The request reflects the session's current move-angle and keep-height settings. A
            // null context aborts the drag before any state is changed.
            CraneMoveContext context = _craneOperationService.Capture(_session.Doc, BuildMoveRequest(crane.Id));
            if (context == null)
            {
                return false;
            }

            _session.Context = context;
            // Resets the held swing, so a cursor near the pivot at the start swings 0.
            _session.LastRequestedSwingDelta = 0.0;
            Point2d pivotScreen = view.ActiveViewport.WorldToClient(pivot);
            _session.IsDragging = true;
            // Y is negated because client Y grows downward. For example, a cursor 100 px right of
            // and 100 px above the pivot gives dx=100, dy=100, which is 45°. UpdateDrag uses the
            // same convention.
            _session.StartCursorAngleDeg = pivotScreen.IsValid
                ? MathUtils.RadiansToAngle(Math.Atan2(-(screenPoint.Y - pivotScreen.Y), screenPoint.X - pivotScreen.X))
                : 0.0;
            // Returns 0 when the pivot does not project, so the fallback luffing then measures
            // from 0 px.
            _session.StartScreenDistance = ScreenDistanceToPivot(view.ActiveViewport, pivot, screenPoint);
            Logger.Debug(
                $"[Crane] DragBegin crane={crane.Id} swing={context.PrimaryStartSwingDeg:0.#} " +
                $"luff={context.PrimaryStartLuffingDeg:0.#} jib={crane.JibLengthMm:0}mm");
            RaiseStateChanged($"Crane mode: dragging crane {crane.Id}.");
            return true;
        }

        private CraneMoveRequest BuildMoveRequest(int craneId)
        {
            return new CraneMoveRequest
            {
                CraneId = craneId,
                MoveAngle = _session.MoveAngle,
                KeepRigAtCurrentHeight = _session.KeepRigAtCurrentHeight
            };
        }

        /// <summary>
        /// Computes the total swing and luffing change since drag start, not an increment, and
        /// hands both to PreviewPlan.
        /// </summary>
        private void UpdateDrag(RhinoView view, Point mouseScreenPoint)
        {
            CraneInfo crane = _session.Crane;
            CraneMoveContext context = _session.Context;
            if (context == null)
            {
                return;
            }

            Point2d pivotScreen = view.ActiveViewport.WorldToClient(crane.SwingBasePoint);
            if (!pivotScreen.IsValid)
            {
                return;
            }

            double dx = mouseScreenPoint.X - pivotScreen.X;
            // Same sign convention as StartCursorAngleDeg, so the two angles are comparable.
            double dy = -(mouseScreenPoint.Y - pivotScreen.Y);
            double screenDistance = Math.Sqrt(dx * dx + dy * dy);
            // Too close to the pivot: the screen angle is unstable. Hold the last
            // swing and luff towards the maximum.
            if (MathUtils.LessThan(screenDistance, MinPivotScreenPixels, 1e-6))
            {
                // Repeats the last swing and asks for full luffing up. For example, with
                // MaxLuffingDeg 80 and a start of 50, the delta is +30.
                PreviewPlan(_session.LastRequestedSwingDelta, crane.MaxLuffingDeg - context.PrimaryStartLuffingDeg);
                return;
            }

            double currentCursorDeg = MathUtils.RadiansToAngle(Math.Atan2(dy, dx));
            // Normalizing keeps the difference from jumping at the ±180° seam. A start of 170° and
            // a current angle of -170° give -340°, which normalizes to 20°.
            double requestedSwingDelta = MathUtils.NormalizeAngleDegrees(currentCursorDeg - _session.StartCursorAngleDeg);
            double requestedLuffingDelta = CalculateLuffingDelta(view, mouseScreenPoint, crane, screenDistance);
            // Stored so the near-pivot branch above can hold this swing.
            _session.LastRequestedSwingDelta = requestedSwingDelta;
            PreviewPlan(requestedSwingDelta, requestedLuffingDelta);
        }

        /// <summary>
        /// Converts the cursor into an absolute luffing angle, clamps it to the crane's range, and
        /// returns the change from the drag-start luffing.
        /// </summary>
        private double CalculateLuffingDelta(
            RhinoView view,
            Point screenPoint,
            CraneInfo crane,
            double screenDistance)
        {
            CraneMoveContext context = _session.Context;

            double currentLuffingDeg;
            // The projection path needs a non-zero jib length, a successful projection at pivot
            // height, and an XY range under 500 000 mm. Otherwise the screen-distance fallback is
            // used.
            if (!MathUtils.IsZero(crane.JibLengthMm)
                && RhinoViewUtils.TryProjectToHorizontalPlane(view.ActiveViewport, screenPoint, crane.SwingBasePoint.Z, out Point3d hookWorld)
                && MathUtils.LessThan(MathUtils.DistanceXy(hookWorld, crane.SwingBasePoint), MaxProjectionDistance, 1e-6))
            {
                // Treats the projected cursor's horizontal distance from the swing base as the
                // hook range the calculator must reach.
                double rangeMm = MathUtils.DistanceXy(hookWorld, crane.SwingBasePoint);
                currentLuffingDeg = CraneReachCalculator.LuffingForRange(
                    crane.HingeOffsetMm,
                    crane.JibLengthMm,
                    rangeMm,
                    crane.HookRollRadiusMm);
            }
            else
            {
                // Fallback: mouse distance from the pivot drives luffing.
                currentLuffingDeg = context.PrimaryStartLuffingDeg
                                     - (screenDistance - _session.StartScreenDistance) * LuffingDegPerPixel;
            }

            // Clamps to the range [MinLuffingDeg, MaxLuffingDeg]. With a max of 80, a computed 85
            // and a start of 60, the result is +20.
            double clampedLuffingDeg = Math.Max(
                crane.MinLuffingDeg,
                Math.Min(crane.MaxLuffingDeg, currentLuffingDeg));
            return clampedLuffingDeg - context.PrimaryStartLuffingDeg;
        }

        private void PreviewPlan(double requestedSwingDelta, double requestedLuffingDelta)
        {
            CraneMoveContext context = _session.Context;
            if (context == null)
            {
                return;
            }

            // Totals under 0.2° in magnitude are zeroed. Because deltas count from drag start,
            // this creates a dead zone around the start pose; a 0.15° swing is sent as 0.
            double effectiveSwingDelta = MathUtils.GreaterThanOrEqual(
                Math.Abs(requestedSwingDelta), MinSwingStepDeg, 1e-6)
                ? requestedSwingDelta
                : 0.0;
            double effectiveLuffingDelta = MathUtils.GreaterThanOrEqual(
                Math.Abs(requestedLuffingDelta), MinLuffingStepDeg, 1e-6)
                ? requestedLuffingDelta
                : 0.0;

            // A new plan is built on every mouse move during the drag.
            CraneMovePlan plan = _craneOperationService.Plan(
                _session.Doc,
                context,
                effectiveSwingDelta,
                effectiveLuffingDelta);

            // Angles and overload are reported even when the plan has no motion. The null message
            // arrives as an empty string.
            if (plan.PrimaryAngles != null)
            {
                RaiseStateChanged(
                    null,
                    plan.PrimaryAngles,
                    plan.PrimaryOverload,
                    plan.PartnerCraneId,
                    plan.PartnerAngles,
                    plan.PartnerOverload);
            }

            // Without motion, Plan is nulled by ClearPreview, so releasing the mouse now commits
            // nothing.
            if (!plan.HasMotion)
            {
                if (!string.IsNullOrWhiteSpace(plan.Message))
                {
                    RaiseStateChanged(plan.Message);
                }
                ClearPreview(redraw: true);
                return;
            }

            _session.Plan = plan;
            // Hides the originals listed in the new plan before enabling the conduit that draws
            // their moved copies.
            SyncHiddenObjects();
            _previewConduit.Enabled = true;
            _session.Doc.Views.Redraw();
        }

        private void CommitDrag()
        {
            if (_session == null)
            {
                return;
            }

            // Read first, because ClearPreview nulls Plan. ClearPreview also restores the hidden
            // objects before Execute changes the document.
            CraneMovePlan committedPlan = _session.Plan;
            ClearPreview(redraw: false);

            if (_session.ActiveCraneId == 0 || committedPlan == null || !committedPlan.HasMotion)
            {
                return;
            }

            (bool ok, string message) = _craneOperationService.Execute(
                _session.Doc,
                committedPlan);
            // Failure is logged and reported through StateChanged; nothing is thrown.
            if (!ok)
            {
                Logger.Error($"[Crane] commit failed: {message}");
                RaiseStateChanged(message);
            }

            // Reloads the crane whether or not Execute succeeded, so the next drag starts from the
            // document's state. If this finds nothing, TryBeginDrag then fails at its pivot check.
            _session.Crane = _craneInfoService.FindCraneById(_session.Doc, _session.ActiveCraneId);
        }

        /// <summary>
        /// Restores the originals before dropping the plan, then switches off the conduit. The
        /// redraw is optional because callers that redraw later pass false.
        /// </summary>
        private void ClearPreview(bool redraw)
        {
            if (_session == null)
            {
                return;
            }

            RestoreHiddenObjects();
            _session.Plan = null;
            _previewConduit.Enabled = false;
            if (redraw)
            {
                _session.Doc.Views.Redraw();
            }
        }

        private bool TryGetPreviewBounds(RhinoDoc doc, out BoundingBox boundingBox)
        {
            boundingBox = BoundingBox.Empty;
            CraneMovePlan plan = _session?.Plan;
            // Plans for another document, or plans without motion, contribute no bounds.
            if (plan == null || !plan.HasMotion || _session.Doc.RuntimeSerialNumber != doc.RuntimeSerialNumber)
            {
                return false;
            }

            // Merges each moving object's box after its transform, starting from the empty box.
            // The result is valid only if at least one part gives a valid box.
            foreach (ObjectMotion motion in plan.Motions)
            {
                boundingBox = BboxUtils.MergeBoxes(
                    boundingBox,
                    GetPartBoundingBox(doc, motion.ObjectId, motion.Transform));
            }

            return boundingBox.IsValid;
        }

        private void DrawPreview(DrawEventArgs e)
        {
            CraneMovePlan plan = _session?.Plan;
            if (plan == null || !plan.HasMotion || _session.Doc.RuntimeSerialNumber != e.RhinoDoc.RuntimeSerialNumber)
            {
                return;
            }

            foreach (ObjectMotion motion in plan.Motions)
            {
                // Objects whose ID is no longer in the table are skipped.
                RhinoObject rhinoObject = e.RhinoDoc.Objects.FindId(motion.ObjectId);
                if (rhinoObject != null)
                {
                    e.Display.DrawObject(rhinoObject, motion.Transform);
                }
            }
        }

        /// <summary>
        /// Diffs the hidden set against the plan's object IDs, so only changed objects go through
        /// ModifyAttributes on each mouse move.
        /// </summary>
        private void SyncHiddenObjects()
        {
            if (_session?.Crane == null)
            {
                return;
            }

            HashSet<Guid> shouldHide = new HashSet<Guid>(GetPreviewObjectIds());
            // A copy is iterated because entries are removed inside the loop.
            foreach (Guid objectId in _session.HiddenForPreview.ToArray())
            {
                if (!shouldHide.Contains(objectId))
                {
                    SetObjectMode(
                        _session.Doc,
                        _session.Doc.Objects.FindId(objectId),
                        ObjectMode.Normal);
                    _session.HiddenForPreview.Remove(objectId);
                }
            }

            foreach (Guid objectId in shouldHide)
            {
                // Add returns false for already-hidden IDs, so those are not modified again.
                if (_session.HiddenForPreview.Add(objectId))
                {
                    SetObjectMode(
                        _session.Doc,
                        _session.Doc.Objects.FindId(objectId),
                        ObjectMode.Hidden);
                }
            }
        }

        private void RestoreHiddenObjects()
        {
            if (_session == null)
            {
                return;
            }

            foreach (Guid objectId in _session.HiddenForPreview.ToArray())
            {
                SetObjectMode(_session.Doc, _session.Doc.Objects.FindId(objectId), ObjectMode.Normal);
            }

            _session.HiddenForPreview.Clear();
        }

        /// <summary>
        /// Skips null objects and objects already in the requested mode. Otherwise it writes a
        /// duplicated attribute set with the new mode, using the quiet flag of ModifyAttributes.
        /// </summary>
        private static void SetObjectMode(RhinoDoc doc, RhinoObject rhinoObject, ObjectMode mode)
        {
            if (rhinoObject?.Attributes == null || rhinoObject.Attributes.Mode == mode)
            {
                return;
            }

            ObjectAttributes attributes = rhinoObject.Attributes.Duplicate();
            attributes.Mode = mode;
            doc.Objects.ModifyAttributes(rhinoObject, attributes, true);
        }

        /// <summary>
        /// The first crane in load order whose jib footprint contains the click wins, so with
        /// overlapping footprints the earlier crane is picked.
        /// </summary>
        private bool TryPickCrane(RhinoView view, Point screenPoint, out CraneInfo pickedCrane)
        {
            pickedCrane = null;
            IReadOnlyList<CraneInfo> cranes = _craneInfoService.LoadCranes(view.Document, checkValidCranes: false);
            foreach (CraneInfo crane in cranes)
            {
                if (crane.SwingBasePoint == Point3d.Unset)
                {
                    continue;
                }

                // Each crane is tested at its own pivot height, because the projection depends on
                // the plane's Z.
                if (RhinoViewUtils.TryProjectToHorizontalPlane(
                        view.ActiveViewport, screenPoint, crane.SwingBasePoint.Z, out Point3d worldPoint)
                    && IsInsideFootprint(view.Document, crane, worldPoint))
                {
                    pickedCrane = crane;
                    break;
                }
            }

            return pickedCrane != null;
        }

        /// <summary>
        /// Tests the cursor in XY only, with inclusive edges, against the jib's world bounding box;
        /// Z is ignored. Hidden objects are included, so the jib still counts while its original is
        /// hidden during a preview.
        /// </summary>
        private static bool IsInsideFootprint(RhinoDoc doc, CraneInfo crane, Point3d worldPoint)
        {
            if (crane.Jib == null)
            {
                return false;
            }

            BoundingBox jibBbox = RhinoObjectUtils.GetWorldBoundingBox(
                doc.Objects.FindId(crane.Jib.ObjectId), skipHidden: false);
            if (!jibBbox.IsValid)
            {
                return false;
            }

            return worldPoint.X >= jibBbox.Min.X && worldPoint.X <= jibBbox.Max.X
                && worldPoint.Y >= jibBbox.Min.Y && worldPoint.Y <= jibBbox.Max.Y;
        }

        private static BoundingBox GetPartBoundingBox(RhinoDoc doc, Guid objectId, Transform transform)
        {
            return RhinoObjectUtils.GetBoundingBoxInTargetCoordinates(
                doc.Objects.FindId(objectId), transform, skipHidden: false);
        }

        /// <summary>
        /// A lazy iterator, consumed at once into a HashSet by SyncHiddenObjects.
        /// </summary>
        private IEnumerable<Guid> GetPreviewObjectIds()
        {
            CraneMovePlan plan = _session?.Plan;
            if (plan == null || !plan.HasMotion)
            {
                yield break;
            }

            foreach (ObjectMotion motion in plan.Motions)
            {
                yield return motion.ObjectId;
            }
        }

        /// <summary>Euclidean screen distance from the viewport client projection of <paramref name="pivot"/> to the cursor.</summary>
        private static double ScreenDistanceToPivot(RhinoViewport viewport, Point3d pivot, Point screenPoint)
        {
            Point2d pivotScreen = viewport.WorldToClient(pivot);
            if (!pivotScreen.IsValid)
            {
                return 0.0;
            }

            return Math.Sqrt(
                (screenPoint.X - pivotScreen.X) * (screenPoint.X - pivotScreen.X)
                + (screenPoint.Y - pivotScreen.Y) * (screenPoint.Y - pivotScreen.Y));
        }

        /// <summary>
        /// ClearPreview runs while _session is still set, because it returns early on null and
        /// would otherwise leave objects hidden.
        /// </summary>
        private void TearDown(bool redraw)
        {
            if (_session == null)
            {
                return;
            }

            ClearPreview(redraw: false);
            RhinoDoc doc = _session.Doc;
            _session = null;
            _mouseCallback.Enabled = false;
            _previewConduit.Enabled = false;
            if (redraw)
            {
                doc.Views.Redraw();
            }

            // Raised after _session is nulled, so listeners see IsEnabled false and ActiveCraneId
            // 0.
            RaiseStateChanged("Crane mode OFF.");
        }

        private void OnDocumentClose(object sender, DocumentEventArgs e)
        {
            // Only the session's own document triggers cleanup. No redraw is done because that
            // document is closing.
            if (_session != null && _session.Doc.RuntimeSerialNumber == e.Document.RuntimeSerialNumber)
            {
                Logger.Debug("[Crane] doc closed — auto cleanup.");
                TearDown(redraw: false);
            }
        }

        private void RaiseStateChanged(
            string message,
            CraneAngles angles = null,
            CraneOverload? overload = null,
            int partnerCraneId = 0,
            CraneAngles partnerAngles = null,
            CraneOverload? partnerOverload = null)
        {
            // Snapshots the session at call time, so calls made after TearDown report the mode as
            // off.
            StateChanged?.Invoke(this, new CraneViewportStateChangedEventArgs
            {
                IsEnabled = _session != null,
                ActiveCraneId = _session?.ActiveCraneId ?? 0,
                Message = message ?? string.Empty,
                ActiveCraneAngles = angles,
                PartnerCraneId = partnerCraneId,
                PartnerAngles = partnerAngles,
                ActiveCraneOverload = overload,
                PartnerOverload = partnerOverload
            });
        }

        private string BuildAngleStatusMessage()
        {
            // Reads the crane info as last loaded. With no session, the ID and angle parts come
            // out blank.
            return $"Crane {_session?.ActiveCraneId}: swing {_session?.Crane?.CurrentSwingDeg:0.#}, luff {_session?.Crane?.CurrentLuffingDeg:0.#}.";
        }
    }
}
