using System;
using System.Collections.Generic;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Service
{
    public sealed class ClippingPlaneService : Abstraction.IClippingPlaneService
    {
        /// <summary>
        /// Both sides are 10000 model units, so geometry beyond that extent from the plane origin
        /// is not clipped.
        /// </summary>
        private const double ULength = 10000; // Set an appropriate size for the clipping plane
        private const double VLength = 10000; // Set an appropriate size for the clipping plane

        /// <summary>
        /// Sets the active view to Top view, creates a clipping plane at height and sets the view to clipped mode.
        /// </summary>
        /// <param name="doc">The current Rhino document</param>
        /// <param name="height">The height needed to be clipped </param>
        public bool ClipTopView(RhinoDoc doc, double height)
        {
            var topView = doc.Views.Find("Top", true);
            if (topView == null)
            {
                Logger.Warn("Top view not found.");
                return false;
            }

            var viewPort = topView.ActiveViewport;

            // Existing planes tagged with the same name are purged first, so each view keeps a
            // single clipping plane across repeated calls.
            DeleteOldClippingPlane(doc, "TopViewCP");
            return DrawNewClippingPlane(doc, viewPort, height, "TopViewCP") != Guid.Empty;
        }

        /// <summary>
        /// Set 3DView to clipped state
        /// </summary>
        /// <param name="doc">The current Rhino document</param>
        /// <param name="height">The height needed to be clipped</param>
        public bool Clip3DView(RhinoDoc doc, double height)
        {
            // The view is looked up by the name "Perspective", so a renamed or missing view
            // returns false.
            var threeDView = doc.Views.Find("Perspective", true);
            
            if (threeDView == null)
            {
                Logger.Warn("3DView not found.");
                return false;
            }
            
            var viewPort = threeDView.ActiveViewport;
            
            DeleteOldClippingPlane(doc, "_3DViewCP");
            return DrawNewClippingPlane(doc, viewPort, height, "_3DViewCP") != Guid.Empty;
        }

        private static void DeleteOldClippingPlane(RhinoDoc doc, string cpName)
        {
            // Delete the old clipping planes with this name
            var topViewCp = doc.Objects.FindByUserString("CpCrossSession", cpName, true);
            foreach (var plane in topViewCp)
            {
                // Purge removes the object outright instead of a normal delete, so undo cannot
                // bring the old plane back.
                doc.Objects.Purge(plane);
            }
        }

        private static Guid DrawNewClippingPlane(RhinoDoc doc, global::Rhino.Display.RhinoViewport viewport, double height, string? name)
        {
            // The lookup result is ignored, and whatever index it puts out is used as the layer.
            LayerUtils.FindLayerByFullPath(doc, "Ship::View::ClippingPlane", out var layerIndex);
            
            var cpAtts = new ObjectAttributes { Name = name, LayerIndex = layerIndex };
            // This user string is the key that DeleteOldClippingPlane later searches for to find
            // and remove this plane.
            cpAtts.SetUserString("CpCrossSession", name);

            // The plane normal points down (-Z) at the given height, which sets the side that gets
            // clipped. The plane applies only to the viewport passed in.
            var p1 = new Plane(new Point3d(0.0, 0.0, height), new Vector3d(0, 0, -1.0));
            var viewIds = new List<Guid> { viewport.Id };
            
            return doc.Objects.AddClippingPlane(p1, ULength, VLength, viewIds, cpAtts);
        }
    }
}
