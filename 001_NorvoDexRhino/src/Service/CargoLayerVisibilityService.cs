/*
 * Sets per-detail visibility of the fixed Cargo sublayers on the "Layout" page so that each
 * parallel detail shows only the layers for its viewing direction. ApplyToStowageLayout checks the
 * active page and its details and looks up the Cargo layers that exist. Inside one undo record,
 * with redraw paused, it asks GetVisibleLayers which set fits each detail's camera. It then writes
 * a per-viewport on or off override for every Cargo layer in that detail. The three direction sets
 * are static and shared, and all lookups compare full layer paths.
 */
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Service
{
    public sealed class CargoLayerVisibilityService : ICargoLayerVisibilityService
    {
        /// <summary>
        /// Only these full paths are looked up, so other sublayers under Cargo keep their
        /// visibility. Box, Lashing and Modeltext appear in none of the direction sets below, so
        /// they are switched off in every detail the service handles.
        /// </summary>
        private static readonly string[] CargoLayerPaths =
        {
            "Cargo::Box",
            "Cargo::Lashing",
            "Cargo::Hatch",
            "Cargo::Cog",
            "Cargo::TopView",
            "Cargo::SideView",
            "Cargo::AftView",
            "Cargo::POL",
            "Cargo::POD",
            "Cargo::Ref",
            "Cargo::Detailtext",
            "Cargo::Modeltext"
        };

        /// <summary>
        /// Chosen for a detail that looks along +Y. The default string comparer is ordinal, so a
        /// layer whose FullPath differs only in letter case tests as absent and gets hidden.
        /// </summary>
        private static readonly HashSet<string> FrontVisibleLayers = new()
        {
            "Cargo::SideView",
            "Cargo::Hatch",
            "Cargo::Cog",
            "Cargo::POL",
            "Cargo::POD",
            "Cargo::Ref",
            "Cargo::Detailtext"
        };

        /// <summary>
        /// Chosen for a detail that looks down along -Z.
        /// </summary>
        private static readonly HashSet<string> TopVisibleLayers = new()
        {
            "Cargo::TopView",
            "Cargo::Hatch",
            "Cargo::Cog",
            "Cargo::POL",
            "Cargo::POD",
            "Cargo::Ref",
            "Cargo::Detailtext"
        };

        /// <summary>
        /// Chosen for a detail that looks along -X.
        /// </summary>
        private static readonly HashSet<string> RightVisibleLayers = new()
        {
            "Cargo::AftView",
            "Cargo::Hatch",
            "Cargo::Cog",
            "Cargo::POL",
            "Cargo::POD",
            "Cargo::Ref",
            "Cargo::Detailtext"
        };

        /// <summary>
        /// Returns Nothing rather than Failure when the layout, its details or the Cargo layers are
        /// missing. Only a null document or an exception thrown while applying the overrides yields
        /// Failure.
        /// </summary>
        public Result ApplyToStowageLayout(RhinoDoc doc)
        {
            if (doc == null) return Result.Failure;
            // The page name test ignores case, so a page named "LAYOUT" also qualifies. Model
            // views and pages with other names are refused.
            if (!(doc.Views.ActiveView is RhinoPageView pageView) ||
                !pageView.PageName.Equals("Layout", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Warn("Activate stowage layout page before setting Cargo layer visibility.");
                return Result.Nothing;
            }

            var detailViews = pageView.GetDetailViews();
            if (detailViews == null || detailViews.Length == 0)
            {
                Logger.Warn($"Layout '{pageView.PageName}' has no detail views.");
                return Result.Nothing;
            }

            var cargoLayers = FindCargoLayers(doc);
            if (cargoLayers.Count == 0)
            {
                Logger.Warn("No Cargo layers were found in the active document.");
                return Result.Nothing;
            }

            // Every Modify call below falls inside this one record, so a single undo reverts the
            // overrides for all details together.
            uint undoRecord = doc.BeginUndoRecord($"Set Cargo layer visibility on '{pageView.PageName}'");
            // The current redraw state is kept so that the finally block only turns redraw back on
            // if it was on at the start.
            var redrawEnabled = doc.Views.RedrawEnabled;

            try
            {
                if (redrawEnabled)
                {
                    doc.Views.EnableRedraw(false, false, false);
                }

                int modifiedLayerCount = 0;

                foreach (var detailView in detailViews)
                {
                    // Details without a usable viewport id are skipped silently, because the
                    // per-viewport override is keyed by that id.
                    if (detailView?.Viewport == null || detailView.Viewport.Id == Guid.Empty)
                        continue;

                    var visibleLayers = GetVisibleLayers(detailView);
                    if (visibleLayers == null)
                    {
                        Logger.Warn($"Skipped detail '{detailView.Name}' because it is not a parallel view.");
                        continue;
                    }

                    foreach (var layer in cargoLayers)
                    {
                        // Each Cargo layer is set explicitly, hidden or shown, in this detail. A
                        // layer that was shown here before but is absent from the chosen set
                        // therefore becomes hidden.
                        layer.SetPerViewportVisible(detailView.Viewport.Id, visibleLayers.Contains(layer.FullPath));
                        // The override is changed on the Layer instance and only takes effect in
                        // the document through Modify. The count goes up once per detail and layer
                        // pair, so 3 details and 12 layers give at most 36.
                        if (doc.Layers.Modify(layer, layer.Index, quiet: true))
                        {
                            modifiedLayerCount++;
                        }
                    }
                }

                // The detail count is the total on the page, including details that were skipped
                // above.
                Logger.Info($"Applied {modifiedLayerCount} Cargo layer visibility overrides to {detailViews.Length} details on layout '{pageView.PageName}'.");
                return Result.Success;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to set Cargo layer visibility on layout '{pageView.PageName}'.", ex);
                return Result.Failure;
            }
            finally
            {
                if (redrawEnabled)
                {
                    doc.Views.EnableRedraw(true, true, false);
                }

                // This runs after any exception as well, so the undo record is always closed once
                // it has been opened.
                doc.EndUndoRecord(undoRecord);
            }
        }

        /// <summary>
        /// Paths whose layer is missing or has a negative index are dropped, so the list holds at
        /// most twelve layers, in the order of CargoLayerPaths. No layer is created here.
        /// </summary>
        private static List<Layer> FindCargoLayers(RhinoDoc doc) =>
            CargoLayerPaths
                .Select(path => LayerUtils.FindLayerByFullPath(doc, path, createIfMissing: false))
                .Where(layer => layer != null && layer.Index >= 0)
                .Cast<Layer>()
                .ToList();

        /// <summary>
        /// Returns null for perspective details and for any camera that does not point mainly down,
        /// along +Y or along -X. The caller treats null as a reason to skip the detail.
        /// </summary>
        private static HashSet<string> GetVisibleLayers(DetailViewObject detail)
        {
            if (!detail.DetailGeometry.IsParallelProjection)
                return null;

            var cameraDirection = detail.Viewport.CameraDirection;
            var absX = Math.Abs(cameraDirection.X);
            var absY = Math.Abs(cameraDirection.Y);
            var absZ = Math.Abs(cameraDirection.Z);

            // A component counts as dominant when it is at least as large in magnitude as the
            // other two. Ties are settled by the order of these tests. For example, (-1, 0, -1)
            // ties X and Z and picks Top because that test runs first, while (0, 1, -1) also picks
            // Top.
            if (cameraDirection.Z < 0 && absZ >= absX && absZ >= absY)
                return TopVisibleLayers;

            if (cameraDirection.Y > 0 && absY >= absX && absY >= absZ)
                return FrontVisibleLayers;

            // A camera along +X or -Y falls through every test and gets null, even though it is a
            // parallel view.
            if (cameraDirection.X < 0 && absX >= absY && absX >= absZ)
                return RightVisibleLayers;

            return null;
        }

    }
}
