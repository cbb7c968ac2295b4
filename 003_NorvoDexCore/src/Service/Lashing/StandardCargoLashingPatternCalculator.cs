using Rhino;

using NorvoDex.Core.Constants;

namespace NorvoDex.Core.Service.Lashing
{
    /// <summary>
    /// Computes the (top anchor, bottom D-shackle) endpoint pairs for the standard
    /// cargo-lashing patterns (<see cref="StandardCargoLashingPattern"/>) and the two
    /// port/starboard-or-aft/fore flow directions
    /// (<see cref="StandardCargoLashingDirection"/>).
    ///
    /// All D-shackles sit on the outboard sides only (port and starboard; aft and fore),
    /// and every pattern is mirrored across the cargo's centreline between the two sides.
    /// </summary>
    public static class StandardCargoLashingPatternCalculator
    {
        public const string SidePort = "port";
        public const string SideStarboard = "starboard";
        public const string SideAft = "aft";
        public const string SideFore = "fore";

        /// <summary>
        /// Computes the full set of lashing line specs for one cargo piece.
        /// </summary>
        /// <param name="cargoBounds">Axis-aligned bounding box of the cargo mesh (world XYZ).</param>
        /// <param name="pattern">Which pattern to place.</param>
        /// <param name="direction">Whether cargo flow is along X (port/starboard) or Y (aft/fore).</param>
        /// <param name="numberPerSide">Number of lines per side (must be &gt; 0).</param>
        /// <param name="topAnchorHeightRatio">
        /// Vertical position of the top anchor inside the cargo height range, measured from
        /// the cargo's top face. 0.0 = at the top face, 1.0 = at the bottom.
        /// Default 1/3.
        /// </param>
        /// <param name="edgeGapAlongLength">
        /// Inset along the cargo's flow axis (m) measured from each end.
        /// </param>
        /// <param name="dRingHorizontalOffset">
        /// Horizontal offset (m) of the D-ring outward beyond the cargo's outboard face.
        /// </param>
        /// <param name="overrideDeckZ">
        /// Optional explicit Z for the deck-side / D-shackle. If null, uses
        /// <c>cargoBounds.Min.Z</c> (cargo bedded directly on deck).
        /// </param>
        public static IReadOnlyList<LashingLineSpec> CalculateLines(
            Rhino.Geometry.BoundingBox cargoBounds,
            StandardCargoLashingPattern pattern,
            StandardCargoLashingDirection direction = StandardCargoLashingDirection.PortsideStarboard,
            int numberPerSide = 0,
            double topAnchorHeightRatio = 1.0 / 3.0,
            double edgeGapAlongLength = 0.0,
            double dRingHorizontalOffset = 0.0,
            double? overrideDeckZ = null)
        {
            // Uses the same box for anchor stacking and deck placement, so the deck Z and the
            // outboard faces come from the cargo itself.
            return CalculateLines(cargoBounds, cargoBounds, pattern, direction, numberPerSide, topAnchorHeightRatio, edgeGapAlongLength, dRingHorizontalOffset, overrideDeckZ);
        }

        /// <summary>
        /// Computes the full set of lashing line specs for one cargo piece with separate geometry
        /// contexts for top anchors and deck/D-shackle placement.
        /// </summary>
        /// <param name="topAnchorBounds">
        /// Bounds of the geometry used to stack top anchors, for example the selected cargo group.
        /// </param>
        /// <param name="deckBounds">
        /// Bounds of the cargo positioned directly on the deck. This determines deck Z and the
        /// outboard faces the D-shackles are offset from.
        /// </param>
        /// <param name="pattern">Which pattern to place.</param>
        /// <param name="direction">Whether cargo flow is along X (port/starboard) or Y (aft/fore).</param>
        /// <param name="numberPerSide">Number of lines per side (must be &gt; 0).</param>
        /// <param name="topAnchorHeightRatio">
        /// Vertical position of the top anchor inside the top-anchor bounds height range, measured
        /// from the top face. 0.0 = at the top face, 1.0 = at the bottom. Default 1/3.
        /// </param>
        /// <param name="edgeGapAlongLength">
        /// Inset along the cargo's flow axis (m) measured from each end.
        /// </param>
        /// <param name="dRingHorizontalOffset">
        /// Horizontal offset (m) of the D-ring outward beyond the deck bounds outboard face.
        /// </param>
        /// <param name="overrideDeckZ">
        /// Optional explicit Z for the deck-side / D-shackle. If null, uses
        /// <c>deckBounds.Min.Z</c> (cargo bedded directly on deck).
        /// </param>
        public static IReadOnlyList<LashingLineSpec> CalculateLines(
            Rhino.Geometry.BoundingBox topAnchorBounds,
            Rhino.Geometry.BoundingBox deckBounds,
            StandardCargoLashingPattern pattern,
            StandardCargoLashingDirection direction = StandardCargoLashingDirection.PortsideStarboard,
            int numberPerSide = 0,
            double topAnchorHeightRatio = 1.0 / 3.0,
            double edgeGapAlongLength = 0.0,
            double dRingHorizontalOffset = 0.0,
            double? overrideDeckZ = null)
        {
            // Invalid bounds or a non-positive count give an empty list instead of throwing. With
            // the default numberPerSide of 0, a caller that omits the count always gets no lines.
            if (!topAnchorBounds.IsValid || !deckBounds.IsValid || numberPerSide <= 0)
            {
                return Array.Empty<LashingLineSpec>();
            }

            Rhino.Geometry.Point3d topAnchorMin = topAnchorBounds.Min;
            Rhino.Geometry.Point3d topAnchorMax = topAnchorBounds.Max;
            double topAnchorHeight = topAnchorMax.Z - topAnchorMin.Z;
            // A flat or degenerate box has no height to place the anchor in, so no lines are
            // produced.
            if (topAnchorHeight <= RhinoMath.ZeroTolerance)
            {
                return Array.Empty<LashingLineSpec>();
            }

            // Top anchor Z = top of cargo – ratio * height
            double topAnchorZ = topAnchorMax.Z - topAnchorHeight * topAnchorHeightRatio;

            // Bottom D-shackle/deck Z = override or deck min Z
            double bottomZ = overrideDeckZ ?? deckBounds.Min.Z;
            double dropHeight = topAnchorZ - bottomZ;     // vertical distance the line drops
            // The anchor must sit above the deck point. This check catches a ratio near 1 or an
            // overrideDeckZ at or above the anchor. Every pattern uses the drop height for its
            // horizontal offsets, so it must be positive.
            if (dropHeight <= RhinoMath.ZeroTolerance)
            {
                return Array.Empty<LashingLineSpec>();
            }

            // Axis-specific geometry. In PortSb mode the cargo flows along X and lashings span along X
            // with port/starboard sides on Y. In AftFwd mode those roles are swapped:
            // lashings span along Y with aft/fore sides on X.
            (double spanMin, double spanMax, double topSideValue, double bottomSideValue,
             string outerSide, string innerSide) = ResolveAxisLayout(direction, topAnchorMin, topAnchorMax);
            (_, _, double deckSideMin, double deckSideMax, _, _) =
                ResolveAxisLayout(direction, deckBounds.Min, deckBounds.Max);

            // Both ends of the flow axis are inset by the gap. For example, span 0..12 with gap 1
            // gives the range 1..11.
            double spanTop = spanMin + edgeGapAlongLength;
            double spanBottom = spanMax - edgeGapAlongLength;
            // A gap of at least half the length leaves no range, so no lines are produced.
            if (spanBottom <= spanTop)
            {
                return Array.Empty<LashingLineSpec>();
            }

            // Pattern 2 adds 2n lines per side, so this capacity is exceeded and the list grows.
            var outList = new List<LashingLineSpec>(numberPerSide * 2);

            // Outer side (port / aft): D-shackle displaced by D-ring offset outboard of the deck face
            AppendLinesForSide(outList, pattern, numberPerSide, direction, outerSide,
                               topSideValueOnFace: topSideValue, deckSideValueOnFace: deckSideMin,
                               outerSign: -1.0,
                               topAnchorZ: topAnchorZ, deckZ: bottomZ,
                               dropHeight: dropHeight,
                               spanRangeStart: spanTop, spanRangeEnd: spanBottom,
                               dRingHorizontalOffset: dRingHorizontalOffset);

            // Inner side (starboard / fore): mirrored D-shackle
            AppendLinesForSide(outList, pattern, numberPerSide, direction, innerSide,
                               topSideValueOnFace: bottomSideValue, deckSideValueOnFace: deckSideMax,
                               outerSign: 1.0,
                               topAnchorZ: topAnchorZ, deckZ: bottomZ,
                               dropHeight: dropHeight,
                               spanRangeStart: spanTop, spanRangeEnd: spanBottom,
                               dRingHorizontalOffset: dRingHorizontalOffset);

            return outList;
        }

        /// <summary>
        /// Resolves the (sideCoordinate, spanCoordinate) roles for the given direction:
        /// in PortSb mode sides live on Y, span along X. In AftFwd mode sides live on X, span along Y.
        /// Returns the (span min/max, top face side value, bottom face side value, outer name, inner name).
        /// </summary>
        private static (double spanMin, double spanMax, double topSideValue, double bottomSideValue, string outerSide, string innerSide)
            ResolveAxisLayout(StandardCargoLashingDirection direction, Rhino.Geometry.Point3d cargoMin, Rhino.Geometry.Point3d cargoMax)
        {
            // Unknown direction values fall back to the port/starboard layout, matching
            // MakeWorldPoint.
            return direction switch
            {
                StandardCargoLashingDirection.PortsideStarboard =>
                    (cargoMin.X, cargoMax.X, cargoMin.Y, cargoMax.Y, SidePort, SideStarboard),
                StandardCargoLashingDirection.AftFwd =>
                    (cargoMin.Y, cargoMax.Y, cargoMin.X, cargoMax.X, SideAft, SideFore),
                _ => (cargoMin.X, cargoMax.X, cargoMin.Y, cargoMax.Y, SidePort, SideStarboard),
            };
        }

        private static Rhino.Geometry.Point3d MakeWorldPoint(
            StandardCargoLashingDirection direction, double spanValue, double sideValue, double zValue)
        {
            return direction switch
            {
                StandardCargoLashingDirection.PortsideStarboard => new Rhino.Geometry.Point3d(spanValue, sideValue, zValue),
                StandardCargoLashingDirection.AftFwd => new Rhino.Geometry.Point3d(sideValue, spanValue, zValue),
                _ => new Rhino.Geometry.Point3d(spanValue, sideValue, zValue),
            };
        }

        private static void AppendLinesForSide(
            List<LashingLineSpec> sink,
            StandardCargoLashingPattern pattern,
            int n,
            StandardCargoLashingDirection direction,
            string sideName,
            double topSideValueOnFace,       // cargo face coordinate on the side axis (where the line starts)
            double deckSideValueOnFace,      // deck coordinate on the side axis before D-ring offset
            double outerSign,                // -1 for outer side, +1 for inner side
            double topAnchorZ,
            double deckZ,
            double dropHeight,
            double spanRangeStart,
            double spanRangeEnd,
            double dRingHorizontalOffset)
        {
            // The D-shackle is pushed outboard by the D-ring offset plus the drop height, so the
            // line falls at 45° in the side plane. Outer side example: face Y = -5, offset 0.3,
            // drop 2 gives -5 - 2.3 = -7.3. The inner side mirrors this with a + sign.
            double bottomSideValue = deckSideValueOnFace + outerSign * (dRingHorizontalOffset + dropHeight);

            switch (pattern)
            {
                case StandardCargoLashingPattern.Pattern1:
                    AppendPattern1(sink, n, direction, sideName, topSideValueOnFace,
                                   topAnchorZ, deckZ, dropHeight, spanRangeStart, spanRangeEnd, bottomSideValue);
                    break;
                case StandardCargoLashingPattern.Pattern2:
                    AppendPattern2(sink, n, direction, sideName, topSideValueOnFace,
                                   topAnchorZ, deckZ, dropHeight, spanRangeStart, spanRangeEnd, bottomSideValue);
                    break;
                case StandardCargoLashingPattern.Pattern3:
                    AppendPattern3(sink, n, direction, sideName, topSideValueOnFace,
                                   topAnchorZ, deckZ, dropHeight, spanRangeStart, spanRangeEnd, bottomSideValue);
                    break;
            }
        }

        private static void AppendPattern1(
            List<LashingLineSpec> sink,
            int n,
            StandardCargoLashingDirection direction,
            string sideName,
            double sideValueOnFace,
            double topAnchorZ,
            double deckZ,
            double dropHeight,
            double spanMin,
            double spanMax,
            double bottomSideValue)
        {
            double span = spanMax - spanMin;
            // Sequence numbers restart at 1 for each side and each call, so a line is identified
            // by side name plus seq.
            int seq = 0;
            for (int k = 0; k < n; k++)
            {
                // Each line sits at the centre of one of n equal cells. For example, range 0..12
                // with n = 3 gives 2, 6 and 10, so no line lands exactly on an end.
                double spanValue = spanMin + span * (k + 0.5) / n;
                var top = MakeWorldPoint(direction, spanValue, sideValueOnFace, topAnchorZ);
                var bottom = MakeWorldPoint(direction, spanValue, bottomSideValue, deckZ);
                sink.Add(new LashingLineSpec(top, bottom, sideName, ++seq));
            }
        }

        private static void AppendPattern2(
            List<LashingLineSpec> sink,
            int n,
            StandardCargoLashingDirection direction,
            string sideName,
            double sideValueOnFace,
            double topAnchorZ,
            double deckZ,
            double dropHeight,
            double spanMin,
            double spanMax,
            double bottomSideValue)
        {
            // For pattern 2, n top anchors are evenly spaced along the length and each
            // carries two lines, giving 2n lines per side.
            int anchorCount = n;      // number of top anchors per side
            int seq = 0;
            double span = spanMax - spanMin;
            for (int k = 0; k < anchorCount; k++)
            {
                // Uses the same cell-centre spacing as Pattern 1. The two D-shackles below are
                // offset by ±dropHeight and are not clamped to the span range, so end lines can
                // fall beyond the inset ends.
                double spanValue = spanMin + span * (k + 0.5) / anchorCount;
                var top = MakeWorldPoint(direction, spanValue, sideValueOnFace, topAnchorZ);
                // Two D-shackles: one dropHeight toward span start, one dropHeight toward span end.
                // Both start at the same anchor (top point unchanged).
                sink.Add(new LashingLineSpec(top,
                    MakeWorldPoint(direction, spanValue - dropHeight, bottomSideValue, deckZ), sideName, ++seq));
                sink.Add(new LashingLineSpec(top,
                    MakeWorldPoint(direction, spanValue + dropHeight, bottomSideValue, deckZ), sideName, ++seq));
            }
        }

        private static void AppendPattern3(
            List<LashingLineSpec> sink,
            int n,
            StandardCargoLashingDirection direction,
            string sideName,
            double sideValueOnFace,
            double topAnchorZ,
            double deckZ,
            double dropHeight,
            double spanMin,
            double spanMax,
            double bottomSideValue)
        {
            // Cross pattern: top anchors are evenly spaced; each line is offset by dropHeight along
            // the span (first half -dropHeight, second half +dropHeight).
            // For odd n: middle line stays straight, head toward span start for k < floor(n/2).
            double span = spanMax - spanMin;
            // Example for n = 4: half = 2, so k = 0 and 1 lean toward the start and k = 2 and 3
            // toward the end. For n = 5, k = 2 is the straight middle line.
            int half = n / 2;
            bool hasMiddle = (n % 2 == 1);
            int seq = 0;

            for (int k = 0; k < n; k++)
            {
                double spanValue = spanMin + span * (k + 0.5) / n;
                var top = MakeWorldPoint(direction, spanValue, sideValueOnFace, topAnchorZ);

                double spanOffset;
                // The middle test must come before k < half. For odd n, k == half would otherwise
                // fall into the "lean toward end" branch.
                if (hasMiddle && k == half)
                {
                    spanOffset = 0.0;
                }
                else if (k < half)
                {
                    spanOffset = -dropHeight;     // lean toward span start
                }
                else
                {
                    spanOffset = +dropHeight;     // lean toward span end
                }

                var bottom = MakeWorldPoint(direction, spanValue + spanOffset, bottomSideValue, deckZ);
                sink.Add(new LashingLineSpec(top, bottom, sideName, ++seq));
            }
        }
    }
}
