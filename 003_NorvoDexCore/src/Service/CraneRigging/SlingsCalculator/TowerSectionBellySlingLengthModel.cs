/*
 * Models a belly sling looped under a tapered tower section that rests on a frame, working in the
 * Y-Z cross-section at a chosen X. The constructor fixes the tower's two outer diameters, the
 * frame size and an end allowance. The public methods turn an X position into a station, radius
 * and circle center, solve the attachment height whose loop uses a given wire length, and build or
 * measure that loop. Loop length is two tangent runs from the attachment ends to the circle plus
 * the underside arc between the tangent points. The solver inverts that length by bisection, and
 * the path builder reuses the same tangent and arc angles.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator
{
    internal sealed class TowerSectionBellySlingLengthModel
    {
        private readonly double _odSmallMm;
        private readonly double _odLargeMm;
        private readonly double _frameHeightMm;
        private readonly double _frameWidthMm;
        /// <summary>
        /// Distance trimmed from each X end of the bounding box before X is mapped to a station, so
        /// the taper spans only the inner length.
        /// </summary>
        private readonly double _addToLengthEachSideMm;
        /// <summary>
        /// Upper bound on bisection steps when no Epsilon match is hit earlier.
        /// </summary>
        private const int BinarySearchIterations = 64;
        /// <summary>
        /// Smallest gap, in mm, kept between the attachment height and the top of the tower circle.
        /// </summary>
        private const double AttachmentClearanceMm = 1.0;
        private const double Epsilon = 1e-6;

        public TowerSectionBellySlingLengthModel(
            double odSmallMm,
            double odLargeMm,
            double frameHeightMm,
            double frameWidthMm,
            double addToLengthEachSideMm)
        {
            // The diameters must be ordered because station 0 is the large end and station 1 the
            // small end; equal values give a cylinder.
            if (odSmallMm <= 0 || odLargeMm <= 0)
                throw new ArgumentException("Tower OD values must be positive.");
            if (odSmallMm > odLargeMm)
                throw new ArgumentException("Tower OD small must be <= OD large.");
            if (frameHeightMm <= 0 || frameWidthMm <= 0)
                throw new ArgumentException("Tower frame dimensions must be positive.");
            if (addToLengthEachSideMm < 0)
                throw new ArgumentException("Add-to-length must be non-negative.");

            _odSmallMm = odSmallMm;
            _odLargeMm = odLargeMm;
            _frameHeightMm = frameHeightMm;
            _frameWidthMm = frameWidthMm;
            _addToLengthEachSideMm = addToLengthEachSideMm;
        }

        /// <summary>
        /// Interpolates the diameter linearly from the large OD at station 0 to the small OD at
        /// station 1, clamping out-of-range stations. Example: ODs of 4000 and 3000 at station 0.5
        /// give diameter 3500 and radius 1750.
        /// </summary>
        public double GetRadiusAtStation(double station)
        {
            station = MathUtils.Clamp(station, 0.0, 1.0);
            var diameter = _odLargeMm + (_odSmallMm - _odLargeMm) * station;
            return diameter / 2.0;
        }

        public double GetRadiusAtPoint(Point3d point, BoundingBox bbox)
            => GetRadiusAtStation(GetStation(point.X, bbox));

        /// <summary>
        /// The tower rests on the frame: the circle's lowest point is at the frame top, so center Z
        /// is the bbox bottom plus frame height plus the local radius.
        /// </summary>
        public Point3d GetCircleCenter(Point3d point, BoundingBox bbox)
        {
            var radius = GetRadiusAtPoint(point, bbox);
            return new Point3d(
                point.X,
                GetTowerCenterlineY(bbox),
                bbox.Min.Z + _frameHeightMm + radius);
        }

        /// <summary>
        /// The result is always at least the clearance above the circle top, because the bisection
        /// never searches below radius + AttachmentClearanceMm.
        /// </summary>
        public double SolveAttachmentZ(Point3d circleCenter, double radius, double wireLengthMm, double attachmentHalfSpanMm = 0.0)
        {
            var heightAboveCenter = SolveAttachmentHeightAboveCenter(radius, wireLengthMm, attachmentHalfSpanMm);
            return circleCenter.Z + heightAboveCenter;
        }

        public IReadOnlyList<Point3d> BuildLoopPath(
            Point3d attachmentCenter,
            Point3d circleCenter,
            double radius,
            int arcSegments,
            double attachmentHalfSpanMm = 0.0)
        {
            if (radius <= 0)
                throw new ArgumentException("Tower OD radius must be positive.", nameof(radius));
            ValidateAttachmentHalfSpan(attachmentHalfSpanMm);

            // Fewer than 8 segments is raised to 8 so the underside arc keeps a minimum
            // resolution.
            if (arcSegments < 8)
                arcSegments = 8;

            // The length calculation returns the full circumference for a point attachment at or
            // below the circle top. Drawing instead requires the attachment strictly above the
            // circle top, even when the half span alone would put the ends outside the circle.
            var heightAboveCenter = attachmentCenter.Z - circleCenter.Z;
            if (MathUtils.LessThanOrEqual(heightAboveCenter, radius, Epsilon))
                throw new InvalidOperationException("Attachment ends must be above the tower OD to draw belly sling tangents.");

            var tangent = CalculateSymmetricTangents(circleCenter, radius, heightAboveCenter, attachmentHalfSpanMm);
            var left = tangent.Left;
            var right = tangent.Right;
            // With a non-zero half span, the two ends are split symmetrically in Y about the
            // attachment center.
            var leftAttachment = new Point3d(
                attachmentCenter.X,
                attachmentCenter.Y - attachmentHalfSpanMm,
                attachmentCenter.Z);
            var rightAttachment = new Point3d(
                attachmentCenter.X,
                attachmentCenter.Y + attachmentHalfSpanMm,
                attachmentCenter.Z);
            // Path order is left end, left tangent point, arcSegments - 1 interior arc points,
            // right tangent point, right end, which gives the arcSegments + 3 points reserved
            // here.
            var path = new List<Point3d>(arcSegments + 3)
            {
                leftAttachment,
                left
            };

            // Interior points interpolate the angle linearly from LeftAngle to RightAngle. Angles
            // run from +Y toward +Z, so cos gives Y and sin gives Z. Arc points take the
            // attachment X, while the tangent points take the circle center X.
            for (var i = 1; i < arcSegments; i++)
            {
                var t = i / (double)arcSegments;
                var angle = tangent.LeftAngle + (tangent.RightAngle - tangent.LeftAngle) * t;
                path.Add(new Point3d(
                    attachmentCenter.X,
                    circleCenter.Y + Math.Cos(angle) * radius,
                    circleCenter.Z + Math.Sin(angle) * radius));
            }

            path.Add(right);
            path.Add(rightAttachment);
            return path;
        }

        /// <summary>
        /// Converts the attachment Z into a height above the circle center and applies the same
        /// formula the solver inverts, so a Z from SolveAttachmentZ gives back roughly the wire
        /// length.
        /// </summary>
        public double TotalLoopLengthForAttachmentZ(Point3d attachmentCenter, Point3d circleCenter, double radius, double attachmentHalfSpanMm = 0.0)
        {
            ValidateAttachmentHalfSpan(attachmentHalfSpanMm);
            var heightAboveCenter = attachmentCenter.Z - circleCenter.Z;
            return TotalLoopLengthForHeight(radius, heightAboveCenter, attachmentHalfSpanMm);
        }

        /// <summary>
        /// Maps X onto [0, 1] between the trimmed ends. Example: bbox X from 0 to 10000 with 500
        /// trimmed each side gives start 500 and end 9500, so X 5000 gives station 0.5. If trimming
        /// leaves no length, station 0 (the large end) is used.
        /// </summary>
        private double GetStation(double x, BoundingBox bbox)
        {
            var start = bbox.Min.X + _addToLengthEachSideMm;
            var end = bbox.Max.X - _addToLengthEachSideMm;
            if (MathUtils.LessThanOrEqual(end, start, Epsilon))
                return 0.0;

            return MathUtils.Clamp((x - start) / (end - start), 0.0, 1.0);
        }

        /// <summary>
        /// The centerline sits half the frame depth from the bbox's minimum Y, where the depth is
        /// the larger of frame width and large OD.
        /// </summary>
        private double GetTowerCenterlineY(BoundingBox bbox)
        {
            var frameDepth = Math.Max(_frameWidthMm, _odLargeMm);
            return bbox.Min.Y + frameDepth / 2.0;
        }

        private static double SolveAttachmentHeightAboveCenter(double radius, double wireLengthMm, double attachmentHalfSpanMm)
        {
            if (wireLengthMm <= 0)
                throw new ArgumentException("Belly sling length must be positive.", nameof(wireLengthMm));
            ValidateAttachmentHalfSpan(attachmentHalfSpanMm);

            // The minimum slack is the loop length at the lowest allowed height; with a single
            // attachment point, the circumference 2πr is used as that floor instead.
            var minHeight = radius + AttachmentClearanceMm;

            var minSlackLength = MathUtils.Equals(attachmentHalfSpanMm, 0.0, Epsilon)
                ? Math.PI * radius * 2.0
                : TotalLoopLengthForHeight(radius, minHeight, attachmentHalfSpanMm);
            if (MathUtils.LessThanOrEqual(wireLengthMm, minSlackLength, Epsilon))
                throw new InvalidOperationException($"Belly sling length is too short for tower OD. Minimum required: {minSlackLength:F0} mm.");

            // Bisection relies on loop length growing with height. The upper bound is doubled
            // until its loop reaches the wire length, so the target is bracketed before halving
            // starts.
            var low = minHeight;
            var high = Math.Max(wireLengthMm, minHeight * 2.0);
            while (MathUtils.LessThan(TotalLoopLengthForHeight(radius, high, attachmentHalfSpanMm), wireLengthMm, Epsilon))
                high *= 2.0;

            for (var i = 0; i < BinarySearchIterations; i++)
            {
                var mid = (low + high) * 0.5;
                var lengthAtMid = TotalLoopLengthForHeight(radius, mid, attachmentHalfSpanMm);
                // Stops early once the loop length matches within Epsilon; otherwise the midpoint
                // after the last step is returned.
                if (MathUtils.Equals(lengthAtMid, wireLengthMm, Epsilon))
                    return mid;

                if (MathUtils.LessThan(lengthAtMid, wireLengthMm, Epsilon))
                    low = mid;
                else
                    high = mid;
            }

            return (low + high) * 0.5;
        }

        private static void ValidateAttachmentHalfSpan(double attachmentHalfSpanMm)
        {
            if (MathUtils.LessThan(attachmentHalfSpanMm, 0.0, Epsilon))
                throw new ArgumentException("Attachment half-span cannot be negative.", nameof(attachmentHalfSpanMm));
        }

        /// <summary>
        /// Computes the tangent length, the side and vertical offsets of the tangent point from the
        /// circle center, and the raw angle of the right tangent point.
        /// </summary>
        private static TangentAngles ComputeTangentAngles(double radius, double heightAboveCenter, double attachmentHalfSpanMm)
        {
            // For one attachment point at height h above the center, the tangent length is L =
            // sqrt(h² - r²), and the tangent point sits r·L/h sideways and r²/h up. Example: r
            // 1000 and h 2000 give L 1732.1, offsets 866.0 and 500, and an angle of 30 degrees.
            if (MathUtils.Equals(attachmentHalfSpanMm, 0.0, Epsilon))
            {
                var lengthToTangent = Math.Sqrt(heightAboveCenter * heightAboveCenter - radius * radius);
                var cosPhi = radius * lengthToTangent / heightAboveCenter;
                var sinPhi = radius * radius / heightAboveCenter;
                var tangentRightAngle = Math.Atan2(sinPhi, cosPhi);

                return new TangentAngles(lengthToTangent, cosPhi, sinPhi, tangentRightAngle);
            }

            // With half span a, the right end is at (a, h) from the center, at distance d =
            // sqrt(a² + h²). The tangent point is r²/d² times (a, h) plus r·L/d² times (h, -a),
            // the perpendicular on the outer side.
            var distanceSq = radius * radius;
            var attachmentDistanceSq = attachmentHalfSpanMm * attachmentHalfSpanMm + heightAboveCenter * heightAboveCenter;
            if (MathUtils.LessThanOrEqual(attachmentDistanceSq, distanceSq, Epsilon))
                throw new InvalidOperationException("Attachment ends must be outside the tower OD.");

            var lengthToTangent2 = Math.Sqrt(attachmentDistanceSq - distanceSq);
            var tangentInvCos = radius * lengthToTangent2 / attachmentDistanceSq;
            var cosTimesK = distanceSq / attachmentDistanceSq;

            var tangentRightAngleX = cosTimesK * attachmentHalfSpanMm + tangentInvCos * heightAboveCenter;
            var tangentRightAngleY = cosTimesK * heightAboveCenter - tangentInvCos * attachmentHalfSpanMm;
            var tangentRightAngle2 = Math.Atan2(tangentRightAngleY, tangentRightAngleX);

            return new TangentAngles(lengthToTangent2, tangentRightAngleX, tangentRightAngleY, tangentRightAngle2);
        }

        /// <summary>
        /// Holds the right tangent point's offsets and angle; the left point is obtained by
        /// mirroring the side offset.
        /// </summary>
        private readonly struct TangentAngles
        {
            public TangentAngles(double tangentLength, double sideOffset, double zOffset, double rightAngleRaw)
            {
                TangentLength = tangentLength;
                SideOffset = sideOffset;
                ZOffset = zOffset;
                RightAngleRaw = rightAngleRaw;
            }

            public double TangentLength { get; }
            public double SideOffset { get; }
            public double ZOffset { get; }
            public double RightAngleRaw { get; }
        }

        /// <summary>
        /// Loop length is the two straight tangent runs plus radius times the swept underside
        /// angle. Example: r 1000, h 2000 and no half span give a sweep of 4π/3, so the length is
        /// 2·1732.1 + 4188.8 = 7652.9 mm. A point attachment at or below the circle top returns the
        /// full circumference.
        /// </summary>
        private static double TotalLoopLengthForHeight(double radius, double heightAboveCenter, double attachmentHalfSpanMm)
        {
            if (MathUtils.Equals(attachmentHalfSpanMm, 0.0, Epsilon) && MathUtils.LessThanOrEqual(heightAboveCenter, radius, Epsilon))
                return Math.PI * radius * 2.0;

            var angles = ComputeTangentAngles(radius, heightAboveCenter, attachmentHalfSpanMm);
            var arc = GetUndersideArcAngles(angles, attachmentHalfSpanMm);
            var start = arc.Start;
            var sweep = arc.End - start;
            return 2.0 * angles.TangentLength + radius * sweep;
        }

        private static TangentGeometry CalculateSymmetricTangents(
            Point3d circleCenter,
            double radius,
            double heightAboveCenter,
            double attachmentHalfSpanMm)
        {
            // Both tangent points sit at the circle center's X, with the right point's side offset
            // mirrored in Y for the left one, and are paired with the underside arc's start and
            // end angles.
            var angles = ComputeTangentAngles(radius, heightAboveCenter, attachmentHalfSpanMm);
            var arc = GetUndersideArcAngles(angles, attachmentHalfSpanMm);
            var start = arc.Start;
            var end = arc.End;

            return new TangentGeometry(
                new Point3d(circleCenter.X, circleCenter.Y - angles.SideOffset, circleCenter.Z + angles.ZOffset),
                new Point3d(circleCenter.X, circleCenter.Y + angles.SideOffset, circleCenter.Z + angles.ZOffset),
                start,
                end);
        }

        /// <summary>
        /// The arc starts at the left tangent point and ends at the right one. The end is raised by
        /// 2π until it passes the start, so the sweep is positive and runs under the circle. With
        /// no half span, the same pair is written directly as π - θ and θ + 2π.
        /// </summary>
        private static (double Start, double End) GetUndersideArcAngles(TangentAngles tangent, double attachmentHalfSpanMm)
        {
            if (MathUtils.Equals(attachmentHalfSpanMm, 0.0, Epsilon))
            {
                return (Math.PI - tangent.RightAngleRaw, tangent.RightAngleRaw + 2.0 * Math.PI);
            }

            var start = Math.Atan2(tangent.ZOffset, -tangent.SideOffset);
            var end = tangent.RightAngleRaw;
            while (end <= start)
                end += 2.0 * Math.PI;
            return (start, end);
        }

        /// <summary>
        /// Holds the left and right tangent points in world coordinates, together with the arc
        /// angles that BuildLoopPath interpolates between.
        /// </summary>
        private readonly struct TangentGeometry
        {
            public TangentGeometry(Point3d left, Point3d right, double leftAngle, double rightAngle)
            {
                Left = left;
                Right = right;
                LeftAngle = leftAngle;
                RightAngle = rightAngle;
            }

            public Point3d Left { get; }
            public Point3d Right { get; }
            public double LeftAngle { get; }
            public double RightAngle { get; }
        }
    }
}
