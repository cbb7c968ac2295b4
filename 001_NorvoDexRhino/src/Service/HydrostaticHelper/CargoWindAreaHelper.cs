/*
 * Computes the transverse wind area of loaded cargo standing above the highest vessel deck and can
 * draw it as a preview. Each cargo on deck or hatch, and each crane lower and upper body, is
 * projected to an X-Z rectangle clipped at deck level. The calculator receives the cargo
 * rectangles and the crane rectangles as exclusions and returns area, centroid and result
 * rectangles. The optional preview replaces the previous WindAreaGroup contents with planar
 * surfaces and a centroid cross on a plane at half the ship beam in Y.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.Hydrostatic;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Service.Hydrostatic;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.CargoUtils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Service.HydrostaticHelper
{
    /// <summary>
    /// Calculates the wind area formed by loaded cargoes above the highest
    /// vessel deck. The result is geometric and rectangular.
    /// </summary>
    internal static class CargoWindAreaHelper
    {
        /// <summary>
        /// Half the arm length of the centroid cross, so each arm spans 1000 model units.
        /// </summary>
        private const double CentroidMarkerHalfSizeMillimeters = 500.0;

        /// <summary>
        /// Calculates and optionally previews the wind area above the highest
        /// vessel deck.
        /// </summary>
        public static TransverseWindAreaResult CalculateTransverseWindArea(
            RhinoDoc doc,
            IEnumerable<SpecialCargo> loadedCargoes,
            IEnumerable<CraneInfo> cranes,
            bool drawAreaAndCentroid = false,
            bool redraw = false)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));

            // With no decks there is no reference level, so an empty result is returned, and
            // drawing it still clears any old preview.
            double[] vesselDecks = DocumentUtils.GetVesselDecks(doc).ToArray();
            if (vesselDecks.Length == 0)
            {
                var emptyResult = new TransverseWindAreaResult();
                if (drawAreaAndCentroid)
                {
                    DrawWindAreaPreview(doc, emptyResult, redraw);
                }

                return emptyResult;
            }

            // Everything below the highest deck is treated as sheltered, so both cargo and crane
            // rectangles start no lower than this Z.
            double highestDeckZ = vesselDecks.Max();
            double tolerance = doc.ModelAbsoluteTolerance;

            var cargoProjectionRectangles = GetCargoProjectionRectangles(doc, loadedCargoes, highestDeckZ, tolerance);
            var exclusionRectangles = GetCraneBodyExclusionRectangles(doc, cranes, highestDeckZ, tolerance);
            var result = TransverseWindAreaCalculator.Calculate(cargoProjectionRectangles, exclusionRectangles, tolerance);

            if (drawAreaAndCentroid)
            {
                DrawWindAreaPreview(doc, result, redraw);
            }

            return result;
        }

        private static IReadOnlyList<WindAreaXzRectangle> GetCargoProjectionRectangles(
            RhinoDoc doc,
            IEnumerable<SpecialCargo> loadedCargoes,
            double highestDeckZ,
            double tolerance)
        {
            var rectangles = new List<WindAreaXzRectangle>();

            foreach (var cargo in loadedCargoes)
            {
                // Only cargo whose centre of gravity height classifies as Deck or Hatch is
                // counted; every other vertical position is skipped.
                switch((VerticalCargoPosition)CargoUtils.GetVerticalPosition(doc, cargo.WorldCog.Z))
                {
                    case VerticalCargoPosition.Deck:
                    case VerticalCargoPosition.Hatch:
                        break;
                    default:
                        continue;
                }

                BoundingBox bbox = GetCargoBBox(doc, cargo);

                if (!bbox.IsValid)
                    continue;

                // Example: a box from Z 2000 to 9000 with the deck at 5000 gives a rectangle from
                // 5000 to 9000; a box wholly below the deck gives a top at or below the bottom and
                // is dropped.
                double cargoBottomZ = Math.Max(bbox.Min.Z, highestDeckZ);
                double cargoTopZ = bbox.Max.Z;
                if (MathUtils.LessThanOrEqual(cargoTopZ, cargoBottomZ, tolerance))
                    continue;

                // Only the X extent and height are kept, so the rectangle is the box's projection
                // onto the X-Z plane, seen along Y.
                rectangles.Add(new WindAreaXzRectangle(
                    bbox.Min.X,
                    bbox.Max.X,
                    cargoBottomZ,
                    cargoTopZ));
            }

            return rectangles;
        }

        /// <summary>
        /// Returns an empty box for an empty id or an object that is not a block instance, which
        /// the caller's validity check then skips.
        /// </summary>
        private static BoundingBox GetCargoBBox(RhinoDoc doc, SpecialCargo cargo)
        {
            if (cargo.Id == Guid.Empty)
                return BoundingBox.Empty;

            if (doc.Objects.FindId(cargo.Id) is not InstanceObject cargoInstance)
                return BoundingBox.Empty;

            // The main cargo box comes from the block definition under the instance transform; the
            // instance's overall world box is used only when this box is invalid.
            var mainCargoBox = CargoUtils.GetMainCargoBoundingBox(
                cargoInstance.InstanceDefinition,
                cargoInstance.InstanceXform);

            return mainCargoBox.IsValid
                ? mainCargoBox
                : cargoInstance.GetWorldBoundingBox();
        }

        private static IReadOnlyList<WindAreaXzRectangle> GetCraneBodyExclusionRectangles(
            RhinoDoc doc,
            IEnumerable<CraneInfo> cranes,
            double highestDeckZ,
            double tolerance)
        {
            var rectangles = new List<WindAreaXzRectangle>();

            // Each crane contributes up to two parts, lower and upper body; null parts and ids
            // that no longer resolve to block instances are skipped.
            foreach (var part in cranes.SelectMany(crane => new[]
            {
                crane.LowerBody,
                crane.UpperBody
            }))
            {
                if (part == null)
                    continue;

                if (doc.Objects.FindId(part.ObjectId) is not InstanceObject instance)
                    continue;

                BoundingBox bbox = instance.GetWorldBoundingBox();
                if (!bbox.IsValid)
                    continue;

                // Clipped at deck level like cargo; a rectangle is kept only if it has width in X
                // and height above the deck beyond tolerance.
                double exclusionBottomZ = Math.Max(bbox.Min.Z, highestDeckZ);
                if (
                    MathUtils.GreaterThan(bbox.Max.X, bbox.Min.X, tolerance) &&
                    MathUtils.GreaterThan(bbox.Max.Z, exclusionBottomZ, tolerance))
                {
                    rectangles.Add(new WindAreaXzRectangle(
                        bbox.Min.X,
                        bbox.Max.X,
                        exclusionBottomZ,
                        bbox.Max.Z));
                }
            }

            return rectangles;
        }

        /// <summary>
        /// Draws a plane-like preview using the ship beam midpoint in Y.
        /// </summary>
        private static void DrawWindAreaPreview(
            RhinoDoc doc,
            TransverseWindAreaResult result,
            bool redraw)
        {
            // The previous preview is cleared before anything else, so an empty result still
            // removes stale geometry.
            ClearWindAreaPreview(doc);

            IReadOnlyList<WindAreaXzRectangle> rectangles = result.AreaRectangles;
            if (rectangles.Count == 0)
            {
                if (redraw)
                {
                    doc.Views.Redraw();
                }

                return;
            }

            // Surfaces and markers go on the Temp::WindArea layer and into WindAreaGroup, the
            // group that ClearWindAreaPreview deletes on the next call.
            var layer = LayerUtils.FindLayerByFullPath(doc, "Temp::WindArea", createIfMissing: true);
            int layerIndex = layer?.Index ?? -1;
            int groupIndex = GroupUtils.GetOrCreateGroupIndex(doc, "WindAreaGroup");
            double previewPlaneY = GetWindAreaPreviewPlaneY(doc);

            foreach (WindAreaXzRectangle rectangle in rectangles)
            {
                // A rectangle that cannot form a planar surface within tolerance is skipped
                // without stopping the rest of the preview.
                Brep? surface = CreateWindAreaSurface(rectangle, previewPlaneY, doc.ModelAbsoluteTolerance);
                if (surface == null)
                    continue;

                ObjectAttributes attributes = CreateObjectAttributes("WindArea", layerIndex, groupIndex);
                doc.Objects.AddBrep(surface, attributes);
            }

            DrawCentroidMarker(doc, result, layerIndex, groupIndex, previewPlaneY);

            if (redraw)
            {
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Draws a small red cross marker at the calculated area centroid.
        /// The marker lies on the preview plane used for the wind area.
        /// </summary>
        private static void DrawCentroidMarker(
            RhinoDoc doc,
            TransverseWindAreaResult result,
            int layerIndex,
            int groupIndex,
            double previewPlaneY)
        {
            // No marker is drawn unless there is an area and both centroid coordinates are
            // present.
            if (!result.HasArea ||
                result.CentroidXMm == null ||
                result.CentroidZMm == null)
            {
                return;
            }

            // The calculator gives the centroid in X and Z; Y is the preview plane, so the marker
            // lies on the drawn surfaces.
            var centroid = new Point3d(
                result.CentroidXMm.Value,
                previewPlaneY,
                result.CentroidZMm.Value);

            ObjectAttributes attributes = CreateObjectAttributes(
                "WindAreaCentroid",
                layerIndex,
                groupIndex,
                isCenterPoint: true);

            // The point and both lines share one attribute set, so all three are red, named
            // WindAreaCentroid and in the preview group.
            doc.Objects.AddPoint(centroid, attributes);
            doc.Objects.AddLine(
                new Line(
                    new Point3d(
                        centroid.X - CentroidMarkerHalfSizeMillimeters,
                        centroid.Y,
                        centroid.Z),
                    new Point3d(
                        centroid.X + CentroidMarkerHalfSizeMillimeters,
                        centroid.Y,
                        centroid.Z)),
                attributes);
            doc.Objects.AddLine(
                new Line(
                    new Point3d(
                        centroid.X,
                        centroid.Y,
                        centroid.Z - CentroidMarkerHalfSizeMillimeters),
                    new Point3d(
                        centroid.X,
                        centroid.Y,
                        centroid.Z + CentroidMarkerHalfSizeMillimeters)),
                attributes);
        }

        /// <summary>
        /// Red object colour is set only for centroid objects; a negative group index leaves the
        /// object ungrouped.
        /// </summary>
        private static ObjectAttributes CreateObjectAttributes(
            string name,
            int layerIndex,
            int groupIndex,
            bool isCenterPoint = false)
        {
            var attributes = new ObjectAttributes
            {
                Name = name,
                LayerIndex = layerIndex
            };

            if(isCenterPoint)
            {
                attributes.ObjectColor = Color.Red;
                attributes.ColorSource = ObjectColorSource.ColorFromObject;
            }

            if (groupIndex >= 0)
            {
                attributes.AddToGroup(groupIndex);
            }

            return attributes;
        }

        /// <summary>
        /// Ship_Beam is read in meters and converted to millimeters; a 32 m beam gives Y = 16000. A
        /// zero, negative or NaN beam falls back to Y = 0, since the negated comparison is also
        /// true for NaN.
        /// </summary>
        private static double GetWindAreaPreviewPlaneY(RhinoDoc doc)
        {
            double shipBeamMeters = DocumentUtils.GetDocumentDoubleValue(doc, "Ship_Beam");
            if (!(shipBeamMeters > 0.0))
            {
                return 0.0;
            }

            return MathUtils.MetersToMillimeters(shipBeamMeters) / 2.0;
        }

        private static Brep? CreateWindAreaSurface(
            WindAreaXzRectangle rectangle,
            double previewPlaneY,
            double tolerance)
        {
            // The fifth point repeats the first so the polyline is closed; the corners run
            // left-bottom, right-bottom, right-top, left-top.
            Point3d[] points =
            {
                new Point3d(rectangle.Left, previewPlaneY, rectangle.Bottom),
                new Point3d(rectangle.Right, previewPlaneY, rectangle.Bottom),
                new Point3d(rectangle.Right, previewPlaneY, rectangle.Top),
                new Point3d(rectangle.Left, previewPlaneY, rectangle.Top),
                new Point3d(rectangle.Left, previewPlaneY, rectangle.Bottom)
            };

            Brep[] breps = Brep.CreatePlanarBreps(new Polyline(points).ToNurbsCurve(), tolerance);
            // A null or empty result yields null, and only the first Brep is used.
            return breps?.Length > 0 ? breps[0] : null;
        }

        /// <summary>
        /// Removes only the temporary wind-area preview group. Rigging,
        /// ancillary, and other preview groups are intentionally untouched.
        /// </summary>
        private static void ClearWindAreaPreview(RhinoDoc doc)
        {
            // Uses the same group name as the drawing code; the group is deleted after its
            // objects, and the next draw recreates it.
            int groupIndex = GroupUtils.GetOrCreateGroupIndex(doc, "WindAreaGroup");
            if (groupIndex < 0) return;

            foreach (RhinoObject obj in doc.Objects.FindByGroup(groupIndex))
            {
                // Each member is deleted quietly, one object at a time.
                doc.Objects.Delete(obj, quiet: true);
            }

            doc.Groups.Delete(groupIndex);
        }

    }
}
