using Rhino.Geometry;

using NorvoDex.Core.Constants;

namespace NorvoDex.Core.Service.Lashing
{
    /// <summary>
    /// Computes deterministic stopper block placements from cargo bounds and user spacing.
    /// Geometry creation is intentionally handled by the Rhino command layer.
    /// </summary>
    public static class StandardCargoStopperPlacementCalculator
    {
        public static IReadOnlyList<StandardCargoStopperPlacement> CalculatePlacements(
            BoundingBox cargoBounds,
            BoundingBox stopperBlockBounds,
            StandardCargoStopperDirection direction,
            int stopperCountPerSide,
            double gapBetweenStoppers,
            double gapFromCargoEdge,
            double verticalGapBelowCargo = 0)
        {
            if (!cargoBounds.IsValid || !stopperBlockBounds.IsValid || stopperCountPerSide <= 0)
            {
                return Array.Empty<StandardCargoStopperPlacement>();
            }

            double targetBottomZ = cargoBounds.Min.Z - verticalGapBelowCargo;
            // Any direction other than Transverse is placed longitudinally.
            return direction == StandardCargoStopperDirection.Transverse
                ? PlaceTransverseStoppers(cargoBounds, stopperBlockBounds, stopperCountPerSide,
                    gapBetweenStoppers, gapFromCargoEdge, targetBottomZ)
                : PlaceLongitudinalStoppers(cargoBounds, stopperBlockBounds, stopperCountPerSide,
                    gapBetweenStoppers, gapFromCargoEdge, targetBottomZ);
        }

        private static IReadOnlyList<StandardCargoStopperPlacement> PlaceTransverseStoppers(
            BoundingBox cargo,
            BoundingBox stopperBounds,
            int count,
            double gapBetweenStoppers,
            double gapFromEdge,
            double targetBottomZ)
        {
            const double halfPi = Math.PI / 2.0;
            const double threeHalfPi = 3.0 * halfPi;
            // Stopper groups are spaced by the larger footprint of the two yaws used on the two
            // faces, so both rows share the same positions.
            RotatedStopperBounds fwdRotated = GetRotatedBounds(stopperBounds, halfPi);
            RotatedStopperBounds portRotated = GetRotatedBounds(stopperBounds, threeHalfPi);
            double itemSize = Math.Max(fwdRotated.SizeX, portRotated.SizeX);

            IReadOnlyList<double> positions = GetDistributedPositions(
                cargo.Min.X, cargo.Max.X, cargo.Center.X,
                count, itemSize, gapBetweenStoppers, gapFromEdge);

            var results = new List<StandardCargoStopperPlacement>(positions.Count * 2);

            foreach (double xCenter in positions)
            {
                // The first row faces the cargo's Max.Y face, and each block's rotated min-Y face
                // touches it. The second row touches Min.Y with its max-Y face. Forward-row
                // entries come first in the result, then the other row, each in ascending X.
                results.Add(CreatePlacementAtYContact(
                    stopperBounds, fwdRotated, halfPi, xCenter, cargo.Max.Y, useMinYFace: true, targetBottomZ: targetBottomZ));
            }

            foreach (double xCenter in positions)
            {
                results.Add(CreatePlacementAtYContact(
                    stopperBounds, portRotated, threeHalfPi, xCenter, cargo.Min.Y, useMinYFace: false, targetBottomZ: targetBottomZ));
            }

            return results;
        }

        private static IReadOnlyList<StandardCargoStopperPlacement> PlaceLongitudinalStoppers(
            BoundingBox cargo,
            BoundingBox stopperBounds,
            int count,
            double gapBetweenStoppers,
            double gapFromEdge,
            double targetBottomZ)
        {
            const double pi = Math.PI;
            RotatedStopperBounds aftRotated = GetRotatedBounds(stopperBounds, pi);
            RotatedStopperBounds foreRotated = GetRotatedBounds(stopperBounds, 0.0);
            double itemSize = Math.Max(aftRotated.SizeY, foreRotated.SizeY);

            IReadOnlyList<double> positions = GetDistributedPositions(
                cargo.Min.Y, cargo.Max.Y, cargo.Center.Y,
                count, itemSize, gapBetweenStoppers, gapFromEdge);

            var results = new List<StandardCargoStopperPlacement>(positions.Count * 2);

            foreach (double yCenter in positions)
            {
                // The aft row touches cargo Min.X with its rotated max-X face. The fore row
                // touches Max.X with its min-X face, and blocks are not rotated for that row (yaw
                // 0).
                results.Add(CreatePlacementAtXContact(
                    stopperBounds, aftRotated, pi, yCenter, cargo.Min.X, useMinXFace: false, targetBottomZ: targetBottomZ));
            }

            foreach (double yCenter in positions)
            {
                results.Add(CreatePlacementAtXContact(
                    stopperBounds, foreRotated, 0.0, yCenter, cargo.Max.X, useMinXFace: true, targetBottomZ: targetBottomZ));
            }

            return results;
        }

        private readonly struct RotatedStopperBounds
        {
            public RotatedStopperBounds(BoundingBox boundingBox)
            {
                MinX = boundingBox.Min.X;
                MaxX = boundingBox.Max.X;
                MinY = boundingBox.Min.Y;
                MaxY = boundingBox.Max.Y;
                SizeX = boundingBox.Max.X - boundingBox.Min.X;
                SizeY = boundingBox.Max.Y - boundingBox.Min.Y;
                Center = boundingBox.Center;
            }

            public double MinX { get; }
            public double MaxX { get; }
            public double MinY { get; }
            public double MaxY { get; }
            public double SizeX { get; }
            public double SizeY { get; }
            public Point3d Center { get; }
        }

        private static StandardCargoStopperPlacement CreatePlacementAtYContact(
            BoundingBox stopperBounds,
            RotatedStopperBounds rotatedBounds,
            double yawRadians,
            double targetCenterX,
            double targetContactY,
            bool useMinYFace,
            double targetBottomZ)
        {
            // The chosen rotated face is shifted onto the contact plane. Example: rotated MinY =
            // 0.4, contact Y = 3.0 gives a delta of 2.6, so the centre moves from the rotated
            // centre by 2.6.
            double contactY = useMinYFace ? rotatedBounds.MinY : rotatedBounds.MaxY;
            double yDelta = targetContactY - contactY;
            // The block bottom is lowered to the cargo bottom minus the vertical gap. Rotation is
            // about Z only, so the unrotated Z extents still apply.
            double zShift = targetBottomZ - stopperBounds.Min.Z;
            var blockCenter = new Point3d(
                targetCenterX,
                rotatedBounds.Center.Y + yDelta,
                stopperBounds.Center.Z + zShift);
            return new StandardCargoStopperPlacement(blockCenter, yawRadians);
        }

        private static StandardCargoStopperPlacement CreatePlacementAtXContact(
            BoundingBox stopperBounds,
            RotatedStopperBounds rotatedBounds,
            double yawRadians,
            double targetCenterY,
            double targetContactX,
            bool useMinXFace,
            double targetBottomZ)
        {
            // Same contact rule as the Y case, applied on X.
            double contactX = useMinXFace ? rotatedBounds.MinX : rotatedBounds.MaxX;
            double xDelta = targetContactX - contactX;
            double zShift = targetBottomZ - stopperBounds.Min.Z;
            var blockCenter = new Point3d(
                rotatedBounds.Center.X + xDelta,
                targetCenterY,
                stopperBounds.Center.Z + zShift);
            return new StandardCargoStopperPlacement(blockCenter, yawRadians);
        }

        /// <summary>
        /// Rotates the 8 corners of a <see cref="BoundingBox"/> around its own center in XY by
        /// <paramref name="yawRadians"/> and returns the resulting axis-aligned bounding box.
        /// This reflects the actual rotated footprint so callers can reason about which
        /// corner/face is the outermost in any rotated orientation.
        /// </summary>
        private static RotatedStopperBounds GetRotatedBounds(BoundingBox stopperBounds, double yawRadians)
        {
            var center = stopperBounds.Center;
            double cosY = Math.Cos(yawRadians);
            double sinY = Math.Sin(yawRadians);

            // Z is kept unchanged because the yaw turns the box in XY only.
            var corners = stopperBounds.GetCorners();
            for (int i = 0; i < corners.Length; i++)
            {
                double rx = corners[i].X - center.X;
                double ry = corners[i].Y - center.Y;
                corners[i] = new Point3d(
                    center.X + rx * cosY - ry * sinY,
                    center.Y + rx * sinY + ry * cosY,
                    corners[i].Z);
            }

            // The cast selects the BoundingBox constructor that takes a point collection.
            return new RotatedStopperBounds(new BoundingBox((IEnumerable<Point3d>)corners));
        }

        /// <summary>
        /// Distributes stopper centers along one axis of the cargo face.
        /// Every stopper is treated as occupying half its bounding-box size on each side of its
        /// center; stoppers within one group are evenly stepped apart by
        /// <paramref name="itemSize"/> + <paramref name="gapBetweenItems"/> so their AABBs never
        /// intersect.
        ///
        /// The <paramref name="count"/> stoppers are split into a group at the start of the face,
        /// a group at <paramref name="axisCenter"/> and a group at the end of the face; the end
        /// groups are inset by <paramref name="gapFromEdge"/>:
        /// <list type="bullet">
        ///   <item><description>N=1: 1 at center.</description></item>
        ///   <item><description>N=2: 1 at each end.</description></item>
        ///   <item><description>N=3: 1 at each end and 1 at center.</description></item>
        ///   <item><description>N=4: 2 at each end.</description></item>
        ///   <item><description>N=5: 2 at each end and 1 at center.</description></item>
        ///   <item><description>N=6: 2 at each end and 2 at center.</description></item>
        ///   <item><description>N=7: 2 at each end and 3 at center.</description></item>
        ///   <item><description>N=8: 4 at each end.</description></item>
        ///   <item><description>N=9: 3 at each end and 3 at center.</description></item>
        /// </list>
        /// </summary>
        public static IReadOnlyList<double> GetDistributedPositions(
            double min,
            double max,
            double axisCenter,
            int count,
            double itemSize,
            double gapBetweenItems,
            double gapFromEdge)
        {
            var (outerCount, innerCount, centerCount) = SplitIntoGroups(count);

            // Counts outside 1..9 split into nothing, so no stoppers are placed.
            if (outerCount + innerCount + centerCount == 0)
            {
                return Array.Empty<double>();
            }

            // Example: item size 0.6 and edge gap 0.2 give a margin of 0.5, so the first group's
            // edge block centre sits 0.5 in from min.
            double clearMargin = itemSize / 2.0 + gapFromEdge;
            double spacing = itemSize + gapBetweenItems;
            var positions = new List<double>(count);

            if (outerCount > 0)
            {
                // The start group is centred so its first block sits exactly at the margin. For 2
                // blocks with spacing 1.0, the group centre is min + 0.5 + 0.5.
                double firstCenter = min + clearMargin + (outerCount - 1) * spacing / 2.0;
                AddGroupPositions(positions, outerCount, firstCenter, spacing);
            }

            if (innerCount > 0)
            {
                AddGroupPositions(positions, innerCount, axisCenter, spacing);
            }

            if (centerCount > 0)
            {
                // The third tuple value forms the group at the max end, mirrored from the start
                // group.
                double lastCenter = max - clearMargin - (centerCount - 1) * spacing / 2.0;
                AddGroupPositions(positions, centerCount, lastCenter, spacing);
            }

            // Sorting returns ascending positions whatever the group order. Overlap between groups
            // is not checked on short faces.
            positions.Sort();
            return positions;
        }

        private static void AddGroupPositions(ICollection<double> positions, int count, double groupCenter, double spacing)
        {
            for (int i = 0; i < count; i++)
            {
                // Offsets are symmetric about the group centre. For count 3 they are -spacing, 0
                // and +spacing.
                double offset = (i - (count - 1) / 2.0) * spacing;
                positions.Add(groupCenter + offset);
            }
        }

        private static (int outer, int inner, int center) SplitIntoGroups(int count)
        {
            return count switch
            {
                1 => (0, 1, 0),
                2 => (1, 0, 1),
                3 => (1, 1, 1),
                4 => (2, 0, 2),
                5 => (2, 1, 2),
                6 => (2, 2, 2),
                7 => (2, 3, 2),
                8 => (4, 0, 4),
                9 => (3, 3, 3),
                _ => (0, 0, 0),
            };
        }
    }

    /// <summary>
    /// Describes where a stopper block should be located and how it should be oriented
    /// before command-layer block geometry is built.
    /// </summary>
    public sealed class StandardCargoStopperPlacement
    {
        public StandardCargoStopperPlacement(Point3d blockCenter, double yaw)
        {
            BlockCenter = blockCenter;
            YawRadians = yaw;
        }

        public Point3d BlockCenter { get; }

        public double YawRadians { get; }
    }
}
