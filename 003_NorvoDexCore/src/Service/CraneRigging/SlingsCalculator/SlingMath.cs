using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator
{
    /// <summary>
    /// Pure Euclidean solve: one attach Z, same sling length to every horizontal distance.
    /// </summary>
    internal static class SlingMath
    {
        /// <summary>
        /// Horizontal distance only; Z is ignored.
        /// </summary>
        public static double PlanDistance(Point3d a, Point3d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Returns the highest attach Z reached over all anchors with the shared sling length.
        /// </summary>
        public static double SolveSharedAttachZ(
            IReadOnlyList<(double horizontalDistance, double anchorZ)> slings,
            double lengthMm,
            string label)
        {
            // The result stays at negative infinity when the slings list is empty.
            double requiredAttachZ = double.NegativeInfinity;
            foreach ((double d, double anchorZ) in slings)
            {
                // A sling exactly as long as its gap is accepted and gives a zero rise above the
                // anchor.
                if (d > lengthMm)
                    throw new InvalidOperationException(
                        $"A {label} is too short to span the horizontal gap " +
                        $"(needs {d:F0} mm, input {lengthMm:F0} mm).");

                // Example: a 5000 sling over a 3000 gap rises 4000 above its anchor Z.
                double candidate = anchorZ + Math.Sqrt(lengthMm * lengthMm - d * d);
                if (candidate > requiredAttachZ)
                    requiredAttachZ = candidate;
            }

            return requiredAttachZ;
        }
    }
}
