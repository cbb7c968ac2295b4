/*
 * Places one label as text on each of the six faces of a box running from the origin to (length,
 * width, height). BuildSideTexts builds an outward-facing plane centred on each face. The top,
 * right and front faces go to detailLayerIndex; the bottom, left and back faces go to
 * layoutLayerIndex. CreateTextEntity shrinks the text height until Fits reports that its extent,
 * measured in the face plane's own coordinates, stays within a share of the face. Faces where no
 * size fits are skipped with a warning. Results are yielded lazily, so no text is built until the
 * caller enumerates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils.CargoUtils
{
    public static class CargoLabelHelper
    {
        /// <summary>
        /// By default the text may fill 80% of the face length and 90% of its width. When both box
        /// length and width exceed the threshold, the limits drop to 70% and 80%.
        /// </summary>
        private const double TextHeightFactorDefault = 0.9;
        private const double TextWidthFactorDefault = 0.8;
        private const double TextHeightFactorLarge = 0.8;
        private const double TextWidthFactorLarge = 0.7;
        private const double LargeCargoEdgeThresholdMm = 4000;

        public static IEnumerable<(GeometryBase geometry, ObjectAttributes attributes)> BuildSideTexts(RhinoDoc doc, string label, double length, double width, double height,
            int detailLayerIndex,
            int layoutLayerIndex)
        {
            // Because this is an iterator, the Trim and the rest of the body run only on
            // enumeration; label must not be null at that point.
            var text = label.Trim();

            // A null document or dimension style table falls back to Guid.Empty as the style id.
            var dimStyleId = doc?.DimStyles?.CurrentId ?? Guid.Empty;
            // Example: 5000 × 4500 counts as large and uses factors 0.7 and 0.8. A 5000 × 3000 box
            // is not large, because both edges must exceed 4000.
            var isLargeCargo = length > LargeCargoEdgeThresholdMm && width > LargeCargoEdgeThresholdMm;
            var widthFactor = isLargeCargo ? TextWidthFactorLarge : TextWidthFactorDefault;
            var heightFactor = isLargeCargo ? TextHeightFactorLarge : TextHeightFactorDefault;

            var faces = new[]
            {
        // Top
        new FaceInfo(
            CreatePlane(new Point3d(length / 2, width / 2, height), Vector3d.ZAxis, Vector3d.XAxis),
            length, width, detailLayerIndex),

        // Right side (X = L)
        new FaceInfo(
            CreatePlane(new Point3d(length, width / 2, height / 2), Vector3d.XAxis, -Vector3d.YAxis),
            width, height, detailLayerIndex),

        // Front side (Y = W)
        new FaceInfo(
            CreatePlane(new Point3d(length / 2, width, height / 2), Vector3d.YAxis, Vector3d.XAxis),
            length, height, detailLayerIndex),

        // Bottom
        new FaceInfo(
            CreatePlane(new Point3d(length / 2, width / 2, 0), -Vector3d.ZAxis, Vector3d.XAxis),
            length, width, layoutLayerIndex),

        // Left side (X = 0)
        new FaceInfo(
            CreatePlane(new Point3d(0, width / 2, height / 2), -Vector3d.XAxis, Vector3d.YAxis),
            width, height, layoutLayerIndex),

        // Back side (Y = 0)
        new FaceInfo(
            CreatePlane(new Point3d(length / 2, 0, height / 2), -Vector3d.YAxis, -Vector3d.XAxis),
            length, height, layoutLayerIndex),
    };

            // Faces that get no text entity are skipped, so fewer than six labels may come back.
            foreach (var face in faces)
            {
                var ent = CreateTextEntity(text, face, dimStyleId, widthFactor, heightFactor);
                if (ent == null)
                {
                    Logger.Warn("entity text label is empty!");
                    continue;
                }

                var attr = new ObjectAttributes
                {
                    LayerIndex = face.LayerIndex,
                    Name = "Cargo Label"
                };
                yield return (ent, attr);
            }

        }

        /// <summary>
        /// Tries full height first, then up to 16 further tries, each at 0.8 of the previous
        /// height, then one last try at 10% of the face width. Example: a face 1000 wide with
        /// factor 0.9 starts at 900, then 720 and 576, and reaches about 25 after 16 reductions.
        /// Returns null when even the last height does not fit.
        /// </summary>
        private static TextEntity? CreateTextEntity(string text, FaceInfo face, Guid dimStyleId, double widthFactor, double heightFactor)
        {
            // Degenerate faces give no text. For example, a box of height 0 makes all four side
            // faces return null, because their Width is the box height.
            if (!face.Plane.IsValid || face.Length <= 0 || face.Width <= 0)
                return null;

            var maxFormatWidth = face.Length * widthFactor;
            var maxHeight = face.Width * heightFactor;

            // Wrapping at FormatWidth makes a long label grow taller rather than wider, so
            // lowering TextHeight can bring it within both limits.
            var ent = new TextEntity
            {
                PlainText = text,
                Plane = face.Plane,
                DimensionStyleId = dimStyleId,
                Justification = TextJustification.MiddleCenter,
                DrawForward = true,
                TextIsWrapped = true,
                FormatWidth = maxFormatWidth,
                TextHeight = maxHeight,
            };

            if (Fits(ent, face.Plane, maxFormatWidth, maxHeight))
            {
                Logger.Debug("CreateTextEntity fit first times");
                return ent;
            }

            var h = maxHeight;
            for (int i = 0; i < 16; i++)
            {
                h *= 0.8;
                ent.TextHeight = h;
                if (Fits(ent, face.Plane, maxFormatWidth, maxHeight))
                {
                    // i starts at 0, so "after 0 attempt" means the first reduced height fit.
                    Logger.Debug($"CreateTextEntity fit after {i} attempt!");
                    return ent;
                }
            }

            ent.TextHeight = face.Width * 0.1;
            Logger.Warn("Cargo label last attempt!");
            if (!Fits(ent, face.Plane, maxFormatWidth, maxHeight))
                return null;

            return ent;
        }

        /// <summary>
        /// Projects the eight corners of the world-aligned bounding box onto the plane and compares
        /// their u and v spans with the limits. Every face plane here lies along world axes, so
        /// those spans match the text's extent on the face. Corners that fail to project are
        /// ignored.
        /// </summary>
        private static bool Fits(TextEntity ent, Plane plane, double maxWidth, double maxHeight)
        {
            var bbox = ent.GetBoundingBox(accurate: true);

            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;

            foreach (var corner in bbox.GetCorners())
            {
                if (!plane.ClosestParameter(corner, out var u, out var v))
                    continue;

                minX = Math.Min(minX, u);
                minY = Math.Min(minY, v);
                maxX = Math.Max(maxX, u);
                maxY = Math.Max(maxY, v);
            }

            if (double.IsInfinity(minX) || double.IsInfinity(maxX))
                return false;

            var w = maxX - minX;
            var h = maxY - minY;

            return w <= maxWidth && h <= maxHeight;
        }

        /// <summary>
        /// Keeps the normal as Z and takes Y = Z × xAxis. It then recomputes X = Y × Z, so X is
        /// perpendicular to the normal even if xAxis was not. Example for the top face: Z = (0,0,1)
        /// and xAxis = (1,0,0) give Y = (0,1,0) and X = (1,0,0).
        /// </summary>
        private static Plane CreatePlane(Point3d origin, Vector3d normal, Vector3d xAxis)
        {
            var z = normal; z.Unitize();
            var xIn = xAxis; xIn.Unitize();

            var y = Vector3d.CrossProduct(z, xIn); y.Unitize();
            var x = Vector3d.CrossProduct(y, z); // ensure perpendicular

            return new Plane(origin, x, y);
        }

        /// <summary>
        /// Length is the face's extent along the plane's X axis and Width its extent along the
        /// plane's Y axis. These are the limits that CreateTextEntity scales by the factors.
        /// </summary>
        private class FaceInfo
        {
            public FaceInfo(Plane plane, double length, double width, int layerIndex)
            {
                Plane = plane;
                Length = length;
                Width = width;
                LayerIndex = layerIndex;
            }

            public Plane Plane { get; }

            public double Length { get; }

            public double Width { get; }

            public int LayerIndex { get; }
        }
    }
}
