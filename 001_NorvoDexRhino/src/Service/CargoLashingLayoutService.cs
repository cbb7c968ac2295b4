/*
 * Builds and maintains Rhino layout pages for a single lashed cargo block. The flow selects the
 * cargo, imports a template layout page, stores the cargo id on it as user text, hides every other
 * model-space object in the page's detail views, and fits each detail to the cargo's world
 * bounding box. Parallel-projection details share one scale, the largest that any of them needs.
 * Each perspective detail gets a 50 mm camera looking down from the left or right and moved back
 * until every bounding-box corner fits the lens cone. UpdateLayoutData and RefreshLayoutViews look
 * the page up by cargo id and return Cancel when none exists, so CreateLayout has to run first.
 * Each document edit runs inside an undo record with redraw suspended, and both are restored in a
 * finally block.
 */
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorvoDex.Rhino.Service
{
    public sealed class CargoLashingLayoutService : ICargoLashingLayoutService
    {
        /// <summary>
        /// Angle by which perspective cameras look down below the horizontal.
        /// </summary>
        private const double PerspectiveElevationDegrees = 30;
        /// <summary>
        /// Multiplier on the computed camera distance, leaving the cargo about 8% short of the
        /// frame edges.
        /// </summary>
        private const double PerspectiveFitPadding = 1.08;
        /// <summary>
        /// Extra camera distance as a fraction of the cargo's bounding-box diagonal, added after
        /// the padding multiplier.
        /// </summary>
        private const double PerspectiveDepthPaddingFactor = 0.05;
        /// <summary>
        /// Lens length set on every perspective detail before its view angles are read, so the
        /// distance fit uses a known field of view.
        /// </summary>
        private const double DefaultPerspectiveLensLengthMm = 50.0;

        /// <summary>
        /// Horizontal quadrant a perspective camera looks from; GetPerspectiveSides gives Left to
        /// the leftmost perspective detail on the page and Right to every other one.
        /// </summary>
        private enum PerspectiveSide
        {
            Left,
            Right,
        }

        private readonly ICargoService _cargoService;
        private readonly ISelectionService _selectionService;

        public CargoLashingLayoutService(
            ICargoService cargoService,
            ISelectionService selectionService)
        {
            _cargoService = cargoService ?? throw new ArgumentNullException(nameof(cargoService));
            _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
        }

        /// <summary>
        /// Prompts for blocks that carry any mass user-text key and succeeds only when exactly one
        /// is picked and the cargo service accepts it as lashed cargo; specialCargo stays null on
        /// every failure path.
        /// </summary>
        public Result SelectValidLashedCargo(
            RhinoDoc doc,
            out SpecialCargo specialCargo)
        {
            specialCargo = null;

            if (_selectionService.GetBlocksWithAnyUserTextKey(
                    doc,
                    BlockSelectionUtils.AnyMassBlockKeys,
                    Core.Constants.SearchScope.InstanceOnly,
                    out var selectedCargoRefList,
                    "Please select Cargo") != Result.Success
                || selectedCargoRefList.Count != 1)
            {
                Logger.Warn("Select one cargo object only!");
                return Result.Failure;
            }

            var selectedBlock = selectedCargoRefList.First().Object();
            if (!_cargoService.IsValidLashedCargo(doc, selectedBlock, out var lashedCargo))
            {
                Logger.Error("Selected object is not a lashed cargo!");
                return Result.Failure;
            }

            specialCargo = lashedCargo;
            return Result.Success;
        }

        /// <summary>
        /// Writes each dictionary pair as user text on the cargo's existing layout page. An empty
        /// id fails without logging, and a missing page returns Cancel rather than Failure.
        /// </summary>
        public Result UpdateLayoutData(
            RhinoDoc doc,
            Guid cargoId,
            IReadOnlyDictionary<string, string> layoutDataDictionary)
        {
            if (Guid.Empty.Equals(cargoId))
            {
                return Result.Failure;
            }

            if (!_cargoService.IsValidCargo(doc, cargoId, out _, out _))
            {
                Logger.Warn($"Invalid selected cargo id {cargoId}.");
                return Result.Failure;
            }

            var page = PageUtils.FindFirstLayoutByCargoId(doc, cargoId);
            if (page == null)
            {
                Logger.Warn($"Create the layout for cargo id {cargoId} first.");
                return Result.Cancel;
            }

            // The undo record opens before anything changes and is closed in finally, so a thrown
            // exception still ends it.
            var undoRecord = doc.BeginUndoRecord($"Save lashing layout data '{page.PageName}'");
            var redrawWasEnabled = doc.Views.RedrawEnabled;

            try
            {
                // Redraw is turned off only if it was on, so finally turns it back on only in that
                // case and a caller that had it off keeps it off.
                if (redrawWasEnabled)
                {
                    doc.Views.EnableRedraw(false, false, false);
                }

                // Pairs whose SetUserText fails are not counted, so the logged count can be lower
                // than the dictionary size.
                var setValuesCount = SavePageUserTexts(page, layoutDataDictionary);
                PageUtils.ActivatePage(doc, page, true);
                Logger.Info($"Saved {setValuesCount} field lashing data to layout '{page.PageName}'.");
                return Result.Success;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to save lashing data for layout '{page.PageName}'.", ex);
                return Result.Failure;
            }
            finally
            {
                if (redrawWasEnabled)
                {
                    doc.Views.EnableRedraw(true, true, false);
                }

                doc.EndUndoRecord(undoRecord);
            }
        }

        /// <summary>
        /// Order matters: validate the cargo, refuse a second layout with Cancel, name and import
        /// the template page, then initialize it. If initialization fails the imported page is
        /// closed so no half-built layout remains to block a later attempt.
        /// </summary>
        public Result CreateLayout(
            RhinoDoc doc,
            Guid cargoId)
        {
            if (Guid.Empty.Equals(cargoId))
            {
                return Result.Failure;
            }

            if (!_cargoService.IsValidCargo(doc, cargoId, out InstanceObject cargo, out _)
                || cargo == null)
            {
                Logger.Warn($"Invalid selected cargo id {cargoId}.");
                return Result.Failure;
            }

            if (PageUtils.FindFirstLayoutByCargoId(doc, cargoId) != null)
            {
                Logger.Warn($"A lashing layout already exists for cargo {cargoId}.");
                return Result.Cancel;
            }

            var targetPageName = BuildPageName(doc, cargo);

            // ImportTemplatePage logs its own errors and already closes the page when activation
            // fails, so a null here needs no cleanup.
            var page = ImportTemplatePage(doc, targetPageName);
            if (page == null)
            {
                return Result.Failure;
            }

            var initializeResult = InitializeLayout(doc, page, cargo);
            if (initializeResult != Result.Success)
            {
                CleanupFailedLayout(page, targetPageName);
                return initializeResult;
            }

            Logger.Info($"Created lashing layout '{page.PageName}' from imported lashing template.");
            return Result.Success;
        }

        /// <summary>
        /// Re-applies visibility overrides and detail fitting to an existing layout, for example
        /// after the cargo has moved or other objects were added.
        /// </summary>
        public Result RefreshLayoutViews(RhinoDoc doc, Guid cargoId)
        {
            if (Guid.Empty.Equals(cargoId))
            {
                return Result.Failure;
            }

            if (!_cargoService.IsValidCargo(doc, cargoId, out InstanceObject cargo, out _)
                || cargo == null)
            {
                Logger.Warn($"Invalid selected cargo id {cargoId}.");
                return Result.Failure;
            }

            var page = PageUtils.FindFirstLayoutByCargoId(doc, cargoId);

            if (page == null)
            {
                Logger.Warn($"Can not find any lashing layout for cargo id {cargoId}");
                return Result.Cancel;
            }

            return ApplyCargoToLayout(doc, page, cargo);
        }


        /// <summary>
        /// The cargo id is stored on the page first, so later lookups by cargo id can find this
        /// page. Then detail views are fitted and the page is activated. The first failing step's
        /// result is returned unchanged.
        /// </summary>
        private Result InitializeLayout(
            RhinoDoc doc,
            RhinoPageView pageView,
            InstanceObject cargo)
        {
            var setCargoIdResult = PageUtils.SetUserText(pageView, "LayoutLashingId", cargo.Id.ToString());
            if (setCargoIdResult != Result.Success)
            {
                return setCargoIdResult;
            }

            var applyResult = ApplyCargoToLayout(doc, pageView, cargo);
            if (applyResult != Result.Success)
            {
                return applyResult;
            }

            if (!PageUtils.ActivatePage(doc, pageView))
            {
                Logger.Error($"Could not activate lashing layout '{pageView.PageName}'.");
                return Result.Failure;
            }

            return Result.Success;
        }
        /// <summary>
        /// Uses the cargo record's Items text when the cargo service accepts the block, otherwise
        /// the block definition name, and falls back to "cargo" when either is null or empty. For
        /// Items "Crane" the base becomes "Lashing_Crane_", which GetUniquePageName then turns into
        /// a name not already taken.
        /// </summary>
        private string BuildPageName(RhinoDoc doc, InstanceObject cargo)
        {
            var itemName = _cargoService.IsValidCargo(doc, cargo)
                ? _cargoService.GetCargo(doc, cargo).Items
                : cargo?.InstanceDefinition?.Name;

            var safeItemName = string.IsNullOrEmpty(itemName) ? "cargo" : itemName;
            var baseName = $"Lashing_{safeItemName}_";

            return PageUtils.GetUniquePageName(doc, baseName);
        }

        /// <summary>
        /// Imports the template's layout through a command-line script and identifies the new page
        /// by comparing main viewport ids before and after. If the template adds several pages,
        /// only the first new one found is renamed and returned.
        /// </summary>
        private RhinoPageView ImportTemplatePage(
            RhinoDoc doc,
            string targetPageName)
        {
            // The result of the lookup is ignored; the path itself is checked next, covering both
            // a failed lookup and a file that has since disappeared.
            FileUtils.TryFindFilePath("LashingTemplate.3dm", out var templatePath, "Common");
            if (string.IsNullOrWhiteSpace(templatePath)
                || !File.Exists(templatePath))
            {
                Logger.Error($"Lashing template file not found at '{templatePath}'.");
                return null;
            }

            // Snapshot of page ids taken before the import; pages without a main viewport are
            // skipped here and in the search below.
            var existingPageIds = PageUtils.GetPageViews(doc)
                .Where(page => page?.MainViewport != null)
                .Select(page => page.MainViewport.Id)
                .ToHashSet();

            // In a Rhino macro a leading "!" cancels any running command, "_" selects the English
            // command name, the dash runs the command without its dialog, and _EnterEnd finishes
            // the command prompt.
            var importLayoutScript = $"! _-ImportLayout \"{templatePath}\" _EnterEnd";
            if (!RhinoApp.RunScript(doc.RuntimeSerialNumber, importLayoutScript, false))
            {
                Logger.Error($"Failed to import lashing template from '{templatePath}'.");
                return null;
            }

            var importedPage = PageUtils.GetPageViews(doc)
                .FirstOrDefault(page => page?.MainViewport != null
                                        && !existingPageIds.Contains(page.MainViewport.Id));

            if (importedPage == null)
            {
                Logger.Error($"Imported lashing template from '{templatePath}', but no new page was created.");
                return null;
            }

            importedPage.PageName = targetPageName;

            if (!PageUtils.ActivatePage(doc, importedPage))
            {
                Logger.Error($"Imported lashing template page '{targetPageName}', but it could not be activated.");
                CleanupFailedLayout(importedPage, targetPageName);
                return null;
            }

            Logger.Info($"Imported lashing template page '{targetPageName}' from '{templatePath}'.");
            return importedPage;
        }
        /// <summary>
        /// Closes a page that could not be set up and only logs whether closing worked; a null page
        /// is ignored.
        /// </summary>
        private void CleanupFailedLayout(
            RhinoPageView pageView,
            string pageName)
        {
            if (pageView == null)
            {
                return;
            }

            if (pageView.Close())
            {
                Logger.Warn($"Removed incomplete lashing layout '{pageName}' after initialization failed.");
            }
            else
            {
                Logger.Warn($"Failed to remove incomplete lashing layout '{pageName}' after initialization failed.");
            }
        }

        /// <summary>
        /// Requires at least one detail view. It hides non-cargo objects first and then fits every
        /// detail, all inside one undo record so a single undo reverts the whole refresh.
        /// </summary>
        private Result ApplyCargoToLayout(
            RhinoDoc doc,
            RhinoPageView pageView,
            InstanceObject cargo)
        {
            if (pageView == null || cargo == null)
            {
                return Result.Failure;
            }

            var detailViews = pageView.GetDetailViews();
            if (detailViews == null || detailViews.Length <= 0)
            {
                Logger.Error($"Layout page '{pageView.PageName}' has no detail views.");
                return Result.Failure;
            }

            var undoRecord = doc.BeginUndoRecord($"Update lashing layout '{pageView.PageName}'");
            var redrawWasEnabled = doc.Views.RedrawEnabled;

            try
            {
                if (redrawWasEnabled)
                {
                    doc.Views.EnableRedraw(false, false, false);
                }

                var overridesApplied = ApplyVisibilityOverrides(doc, cargo, detailViews);
                ScaleDetailViews(doc, pageView, cargo, detailViews);
                // Leaves the page, not its last active detail, as the active view.
                pageView.SetPageAsActive();

                Logger.Info($"Updated {detailViews.Length} details on {pageView.PageName}. Applied hide overrides to {overridesApplied} unselected objects.");
                return Result.Success;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to isolate the selected cargo on layout {pageView.PageName}.", ex);
                return Result.Failure;
            }
            finally
            {
                if (redrawWasEnabled)
                {
                    doc.Views.EnableRedraw(true, true, false);
                }

                doc.EndUndoRecord(undoRecord);
            }
        }

        /// <summary>
        /// For every live model-space object that is not block-definition geometry, the selected
        /// cargo gets its hide-in-detail override removed for each detail and every other object
        /// gets one added. Objects already in the wanted state for all details are skipped without
        /// modification. The return value counts only modified non-cargo objects.
        /// </summary>
        private int ApplyVisibilityOverrides(
            RhinoDoc doc,
            InstanceObject selectedCargo,
            DetailViewObject[] detailViews)
        {
            // Null details and empty ids are dropped so no override is keyed to an unusable id.
            var detailIds = detailViews
                .Where(detail => detail != null)
                .Select(detail => detail.Id)
                .Where(id => id != Guid.Empty)
                .ToArray();

            if (detailIds.Length == 0)
            {
                return 0;
            }

            var overridesApplied = 0;

            foreach (var obj in doc.Objects)
            {
                // Geometry inside block definitions is skipped, so only top-level instances and
                // loose objects are hidden or shown; the cargo's own nested parts stay as they
                // are.
                if (obj == null || obj.IsDeleted || obj.IsInstanceDefinitionGeometry || obj.Attributes.Space != ActiveSpace.ModelSpace)
                {
                    continue;
                }

                var isSelectedCargo = obj.Id == selectedCargo.Id;

                var currentAttributes = obj.Attributes;

                // Checks whether any detail still needs a change. For example, with three details
                // and an object already hidden in two, the third makes this true, so the object is
                // modified once and counted once.
                if (!detailIds.Any(detailId => isSelectedCargo
                       ? currentAttributes.HasHideInDetailOverrideSet(detailId)
                       : !currentAttributes.HasHideInDetailOverrideSet(detailId)))
                {
                    continue;
                }

                // The duplicate is edited and handed to ModifyAttributes instead of changing the
                // live attributes in place.
                var newAttributes = currentAttributes.Duplicate();

                foreach (var detailId in detailIds)
                {
                    if (isSelectedCargo)
                    {
                        if (newAttributes.HasHideInDetailOverrideSet(detailId))
                        {
                            newAttributes.RemoveHideInDetailOverride(detailId);
                        }
                    }
                    else
                    {
                        if (!newAttributes.HasHideInDetailOverrideSet(detailId))
                        {
                            newAttributes.AddHideInDetailOverride(detailId);
                        }
                    }
                }

                doc.Objects.ModifyAttributes(obj, newAttributes, true);

                if (!isSelectedCargo)
                {
                    overridesApplied++;
                }
            }

            return overridesApplied;
        }

        /// <summary>
        /// The shared orthographic scale and the perspective sides are worked out once before the
        /// loop, because both depend on all details together. Each detail must become the active
        /// detail or it is skipped, and its changes are committed before moving on.
        /// </summary>
        private void ScaleDetailViews(RhinoDoc doc,
            RhinoPageView pageView,
            InstanceObject selectedCargo,
            DetailViewObject[] detailViews)
        {

            var boundingBox = selectedCargo.GetWorldBoundingBox();

            if (!boundingBox.IsValid)
            {
                Logger.Warn("Could not calculate cargo bounding box for detail centering.");
                return;
            }

            var fitScale = GetBestFitScale(selectedCargo, detailViews);
            var perspectiveSides = GetPerspectiveSides(detailViews);

            pageView.SetPageAsActive();

            foreach (var detailView in detailViews)
            {
                if (detailView?.DetailGeometry == null || !pageView.SetActiveDetail(detailView.Id))
                {
                    continue;
                }

                if (detailView.DetailGeometry.IsParallelProjection)
                {
                    // Zooming brings the cargo into view first; SetScale then replaces the zoom's
                    // magnification with the shared scale.
                    detailView.Viewport.ZoomBoundingBox(boundingBox);
                    if (fitScale.HasValue && fitScale.Value > 0)
                    {
                        // Sets fitScale model units to one page unit. For example, a value of 60
                        // with millimetres in both spaces gives a 1:60 detail.
                        detailView.DetailGeometry.SetScale(fitScale.Value, doc.ModelUnitSystem, 1, doc.PageUnitSystem);
                    }
                }
                else
                {
                    // Details missing from the side map, such as those with an empty id, fall back
                    // to Left.
                    var side = perspectiveSides.TryGetValue(detailView.Id, out var knownSide)
                        ? knownSide
                        : PerspectiveSide.Left;

                    FitPerspectiveDetail(detailView, boundingBox, side);
                }

                // Both commits are needed: one writes the viewport camera, the other writes the
                // detail object to the document.
                detailView.CommitViewportChanges();
                detailView.CommitChanges();
            }
            // Re-activates the page so the last processed detail is not left active.
            pageView.SetPageAsActive();
        }

        /// <summary>
        /// Sorts perspective details by the left edge of their page-space bounds, with invalid
        /// bounds sorted last. The first becomes Left and all the rest Right; with details at x 10,
        /// 150 and 80, the one at 10 is Left and the other two are Right.
        /// </summary>
        private static Dictionary<Guid, PerspectiveSide> GetPerspectiveSides(DetailViewObject[] detailViews)
        {
            var orderedPerspectiveDetails = detailViews
                .Where(detail => detail?.DetailGeometry is { IsParallelProjection: false })
                .Select(detail => new
                {
                    Detail = detail,
                    Bounds = detail.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty,
                })
                .OrderBy(entry => entry.Bounds.IsValid ? entry.Bounds.Min.X : double.MaxValue)
                .ToList();

            var result = new Dictionary<Guid, PerspectiveSide>();

            for (var i = 0; i < orderedPerspectiveDetails.Count; i++)
            {
                var detail = orderedPerspectiveDetails[i].Detail;
                if (detail == null || detail.Id == Guid.Empty)
                {
                    continue;
                }

                result[detail.Id] = i == 0
                    ? PerspectiveSide.Left
                    : PerspectiveSide.Right;
            }

            return result;
        }

        /// <summary>
        /// Sets the lens to the default length, aims the camera along the side's direction with
        /// world Z as the up reference, reads the resulting half view angles and moves the camera
        /// back from the cargo centre by the computed distance. Any failed step returns without
        /// placing the camera.
        /// </summary>
        private static void FitPerspectiveDetail(
            DetailViewObject detailView,
            BoundingBox boundingBox,
            PerspectiveSide side)
        {
            if (detailView?.Viewport == null || !boundingBox.IsValid)
            {
                return;
            }

            var viewport = detailView.Viewport;

            if (!viewport.IsPerspectiveProjection)
            {
                // A detail that is not yet perspective is switched to perspective with the same
                // lens length that an existing perspective viewport receives.
                viewport.ChangeToPerspectiveProjection(true, DefaultPerspectiveLensLengthMm);
            }
            else
            {
                viewport.Camera35mmLensLength = DefaultPerspectiveLensLengthMm;
            }

            var target = boundingBox.Center;
            var cameraDirection = GetPerspectiveCameraDirection(side);
            var upAxis = Vector3d.ZAxis;
            if (!TryGetCameraAxes(cameraDirection, upAxis, out var cameraX, out var cameraY))
            {
                return;
            }

            viewport.SetCameraDirection(cameraDirection, false);
            // The up vector is set before GetCameraAngle so the angles match the final
            // orientation, and it is set again after SetCameraLocations so the camera moved to its
            // new position keeps that orientation.
            viewport.CameraUp = cameraY;

            if (!viewport.GetCameraAngle(out _, out var halfVerticalAngle, out var halfHorizontalAngle))
            {
                return;
            }

            var distance = GetPerspectiveCameraDistance(
                boundingBox,
                target,
                cameraDirection,
                cameraX,
                cameraY,
                halfHorizontalAngle,
                halfVerticalAngle);

            if (distance <= RhinoMath.ZeroTolerance)
            {
                return;
            }

            // The camera sits behind the target against the viewing direction. For Left that is on
            // the +X, +Y side and above the cargo, because every component of the direction is
            // negative.
            var cameraLocation = target - cameraDirection * distance;
            viewport.SetCameraLocations(target, cameraLocation);
            viewport.CameraUp = cameraY;
        }

        /// <summary>
        /// The horizontal part is (-1, ∓1, 0) scaled to unit length, then tilted down by the
        /// elevation. For Left, (-0.707, -0.707, 0) at 30 degrees becomes about (-0.612, -0.612,
        /// -0.5).
        /// </summary>
        private static Vector3d GetPerspectiveCameraDirection(PerspectiveSide side)
        {
            var horizontalDirection = 
                -Vector3d.XAxis +
                (side == PerspectiveSide.Left ? -Vector3d.YAxis : Vector3d.YAxis);
            horizontalDirection.Unitize();

            var elevation = MathUtils.AngleToRadians(PerspectiveElevationDegrees);
            var cameraDirection = horizontalDirection * Math.Cos(elevation) + -Vector3d.ZAxis * Math.Sin(elevation);
            cameraDirection.Unitize();
            return cameraDirection;
        }

        /// <summary>
        /// cameraX is the direction crossed with world Z, a horizontal right vector; cameraY is
        /// cameraX crossed with the direction, an up vector at right angles to the view. Both fail
        /// to unitize only when the direction is parallel to Z, and then both outputs are Unset.
        /// </summary>
        private static bool TryGetCameraAxes(
            Vector3d cameraDirection,
            Vector3d upAxis,
            out Vector3d cameraX,
            out Vector3d cameraY)
        {
            cameraX = Vector3d.CrossProduct(cameraDirection, upAxis);

            if (!cameraX.Unitize())
            {
                cameraX = Vector3d.Unset;
                cameraY = Vector3d.Unset;
                return false;
            }

            cameraY = Vector3d.CrossProduct(cameraX, cameraDirection);

            if (!cameraY.Unitize())
            {
                cameraX = Vector3d.Unset;
                cameraY = Vector3d.Unset;
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each of the 8 corners, the offset from the target is split into horizontal and
        /// vertical screen parts and a depth toward the camera. A corner fits inside a half angle
        /// when the camera distance D satisfies lateral / (D − depth) ≤ tan, so D ≥ depth + lateral
        /// / tan. The largest such D over all corners and both axes is then padded. For example,
        /// lateral 2, depth 1 and tan 0.4 need 6, and with a diagonal of 10 the result is 6 × 1.08
        /// + 0.5 = 6.98. Degenerate angles or a zero result return 0, which the caller treats as
        /// "do not move".
        /// </summary>
        private static double GetPerspectiveCameraDistance(
            BoundingBox boundingBox,
            Point3d target,
            Vector3d cameraDirection,
            Vector3d cameraX,
            Vector3d cameraY,
            double halfHorizontalAngle,
            double halfVerticalAngle)
        {
            var tanHorizontal = Math.Tan(halfHorizontalAngle);
            var tanVertical = Math.Tan(halfVerticalAngle);

            if (tanHorizontal <= RhinoMath.ZeroTolerance ||
                tanVertical <= RhinoMath.ZeroTolerance)
            {
                return 0;
            }

            var viewDirection = -cameraDirection;
            var maxDistance = 0.0;

            foreach (var corner in boundingBox.GetCorners())
            {
                var offset = corner - target;
                var horizontal = Math.Abs(offset * cameraX);
                var vertical = Math.Abs(offset * cameraY);
                var depth = offset * viewDirection;

                var distanceForHorizontal = depth + horizontal / tanHorizontal;
                var distanceForVertical = depth + vertical / tanVertical;

                maxDistance = Math.Max(maxDistance,
                    Math.Max(distanceForHorizontal, distanceForVertical));
            }

            if (maxDistance <= RhinoMath.ZeroTolerance)
            {
                return 0;
            }

            var depthPadding = boundingBox.Diagonal.Length * PerspectiveDepthPaddingFactor;
            return maxDistance * PerspectiveFitPadding + depthPadding;
        }

        /// <summary>
        /// Each parallel detail needs cargo size ÷ detail size model units per page unit on its
        /// tighter axis. For example, cargo 12000 × 3000 in a 200 × 100 detail gives max(60, 30) =
        /// 60. The largest value over all details is returned so the cargo fits in every one of
        /// them. Null means no usable scale, and a warning is logged only when parallel details
        /// existed.
        /// </summary>
        private static double? GetBestFitScale(
            InstanceObject selectedCargo,
            DetailViewObject[] detailViews)
        {
            double? bestScale = null;
            var orthographicDetailCount = 0;

            foreach (var detailView in detailViews)
            {
                if (detailView?.DetailGeometry == null || !detailView.DetailGeometry.IsParallelProjection)
                {
                    continue;
                }

                orthographicDetailCount++;

                if (!TryGetDetailPageSize(detailView, out var detailPageWidth, out var detailPageHeight)
                    || !TryGetProjectedCargoSize(selectedCargo, detailView, out var cargoProjectedWidth, out var cargoProjectedHeight))
                {
                    continue;
                }

                var scaleX = cargoProjectedWidth / detailPageWidth;
                var scaleY = cargoProjectedHeight / detailPageHeight;
                var candidateScale = Math.Max(scaleX, scaleY);

                if (candidateScale <= RhinoMath.ZeroTolerance)
                {
                    continue;
                }

                bestScale = bestScale.HasValue
                    ? Math.Max(bestScale.Value, candidateScale)
                    : candidateScale;
            }

            if (bestScale.HasValue && bestScale.Value > RhinoMath.ZeroTolerance)
            {
                return bestScale;
            }

            if (orthographicDetailCount > 0)
            {
                Logger.Warn("Could not calculate a common cargo fit scale for the Lashing layout.");
            }

            return null;
        }

        /// <summary>
        /// Page-space width and height of the detail rectangle, taken from its geometry's bounding
        /// box; both must be positive because the caller divides by them.
        /// </summary>
        private static bool TryGetDetailPageSize(
            DetailViewObject detailView,
            out double width,
            out double height)
        {
            width = 0;
            height = 0;

            var detailBoundingBox = detailView?.Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
            if (!detailBoundingBox.IsValid)
            {
                return false;
            }

            width = detailBoundingBox.Max.X - detailBoundingBox.Min.X;
            height = detailBoundingBox.Max.Y - detailBoundingBox.Min.Y;

            return width > RhinoMath.ZeroTolerance && height > RhinoMath.ZeroTolerance;
        }

        /// <summary>
        /// ChangeBasis from world XY to the camera frame expresses the cargo in camera coordinates,
        /// so the box's X and Y spans are its on-screen width and height for this detail. It
        /// succeeds when either span is positive, so a flat part seen edge-on still yields a usable
        /// size through the other axis.
        /// </summary>
        private static bool TryGetProjectedCargoSize(
            InstanceObject selectedCargo,
            DetailViewObject detailView,
            out double width,
            out double height)
        {
            width = 0;
            height = 0;

            if (selectedCargo == null || detailView == null)
            {
                return false;
            }

            if (!detailView.Viewport.GetCameraFrame(out var cameraFrame))
            {
                return false;
            }

            var worldToCameraWorld = Transform.ChangeBasis(Plane.WorldXY, cameraFrame);
            var cargoCameraBoundingBox = selectedCargo.GetBoundingBoxInTargetCoordinates(worldToCameraWorld);

            if (!cargoCameraBoundingBox.IsValid)
            {
                return false;
            }

            width = cargoCameraBoundingBox.Max.X - cargoCameraBoundingBox.Min.X;
            height = cargoCameraBoundingBox.Max.Y - cargoCameraBoundingBox.Min.Y;

            return width > RhinoMath.ZeroTolerance || height > RhinoMath.ZeroTolerance;
        }

        /// <summary>
        /// Writes each pair through PageUtils and returns how many writes succeeded. A page without
        /// a main viewport, or a null or empty dictionary, writes nothing and returns 0.
        /// </summary>
        private static int SavePageUserTexts(
            RhinoPageView pageView,
            IReadOnlyDictionary<string, string> keyValuePairs)
        {
            if (pageView?.MainViewport == null || keyValuePairs == null || keyValuePairs.Count == 0)
            {
                return 0;
            }

            var setValuesCount = 0;
            foreach (var pair in keyValuePairs)
            {
                var setKvpResult = PageUtils.SetUserText(pageView, pair.Key, pair.Value);
                if (setKvpResult == Result.Success)
                {
                    setValuesCount++;
                }
            }

            return setValuesCount;
        }
    }
}
