/*
 * Holds geometry results for a cargo: bounding boxes split into main geometry and frames, and a
 * projection with extents and COG coordinates in millimetres plus top, side and aft views made of
 * 2D polylines.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CargoDto
{
    public sealed class CargoLevelArmSupportBoxes
    {
        public List<BoundingBox> MainGeometryBoxes { get; } = new();
        public List<BoundingBox> FrameBoxes { get; } = new();
    }

    public readonly struct ProjectedPoint
    {
        public ProjectedPoint(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }

        public double V { get; }
    }

    public sealed class ObjectProjectionView
    {
        public List<List<ProjectedPoint>> Polylines { get; } = new();
    }

    public sealed class ObjectGeometryProjection
    {
        public double MinXMm { get; set; }
        public double MinYMm { get; set; }
        public double MinZMm { get; set; }
        public double MaxXMm { get; set; }
        public double MaxYMm { get; set; }
        public double MaxZMm { get; set; }
        public double CogXMm { get; set; }
        public double CogYMm { get; set; }
        public double CogZMm { get; set; }

        /// <summary>
        /// Extents come straight from the stored min and max, so they turn negative if Max is below
        /// Min.
        /// </summary>
        public double LengthMm => MaxXMm - MinXMm;
        public double WidthMm => MaxYMm - MinYMm;
        public double HeightMm => MaxZMm - MinZMm;
        /// <summary>
        /// The views are get-only and start empty; polylines are added to their lists rather than
        /// replacing a view.
        /// </summary>
        public ObjectProjectionView Top { get; } = new();
        public ObjectProjectionView Side { get; } = new();
        public ObjectProjectionView Aft { get; } = new();
    }
}
