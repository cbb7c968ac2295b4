using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace NorvoDex.Core.Dto.CraneDto.SlingForceDto
{
    /// <summary>
    /// Geometry-only sling force input.
    /// Caller is responsible for:
    /// - point cloud densification (recommended only for belly slings)
    /// - removing/erasing 3DM-only geometry (crane/cargo bodies) before solve
    /// </summary>
    public sealed class SlingForceInput
    {
        /// <summary>
        /// Weight of the whole cargo in kN; the default of zero means no load is carried unless the
        /// caller sets it.
        /// </summary>
        public double CargoWeightKn { get; set; } = 0;
        public Point3d CargoCogMm { get; set; }

        /// <summary>Known tension per sling line index (0..SlingLines.Count-1).</summary>
        public IReadOnlyList<SlingLoad> SlingLoads { get; set; } = Array.Empty<SlingLoad>();

        /// <summary>Known load per shackle at base lifting points (native mm).</summary>
        public IReadOnlyList<ShackleLoad> ShackleLoads { get; set; } = Array.Empty<ShackleLoad>();

        /// <summary>Shackle/base lifting points in native mm.</summary>
        public IReadOnlyList<Point3d> LiftingPointsMm { get; set; } = Array.Empty<Point3d>();

        /// <summary>Primary slings as line geometry in native mm.</summary>
        public IReadOnlyList<Line> SlingLines { get; set; } = Array.Empty<Line>();

        /// <summary>
        /// Maps each primary sling line index -> lifting point index (shackle).
        /// Needed so the solver knows which lines are converging at the same hook.
        /// </summary>
        public IReadOnlyList<int> HookIndexBySling { get; set; } = Array.Empty<int>();

        /// <summary>
        /// Cargo bounding box in native mm (used to select "belly" slings that pass under the cargo).
        /// </summary>
        public BoundingBox CargoBoundingBoxMm { get; set; } = BoundingBox.Unset;

        /// <summary>
        /// Belly sling paths in native mm.
        /// Each path is a polyline from hook-to-hook passing under the cargo.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<Point3d>> BellySlingPaths { get; set; } = Array.Empty<IReadOnlyList<Point3d>>();

        /// <summary>
        /// Optional map from BellySlingPaths index -> lifting point index.
        /// If omitted, uses path start point.
        /// </summary>
        public IReadOnlyList<int> HookIndexByBellySling { get; set; } = Array.Empty<int>();

        /// <summary>
        /// Spreader frame(s) (En/Fr) with bottom two points and optional top sling lines.
        /// </summary>
        public IReadOnlyList<SpreaderInput> Spreaders { get; set; } = Array.Empty<SpreaderInput>();
    }

    /// <summary>
    /// Known tension on one primary sling, keyed by its index into SlingLines.
    /// </summary>
    public sealed class SlingLoad
    {
        /// <summary>
        /// Index into SlingLines, expected within 0..SlingLines.Count-1.
        /// </summary>
        public int SlingIndex { get; set; }
        public double WeightKn { get; set; }
    }

    public sealed class ShackleLoad
    {
        /// <summary>Index into LiftingPointsMm</summary>
        public int LiftingPointIndex { get; set; }

        /// <summary>Tension in kN (1 tf = 10 kN).</summary>
        public double WeightKn { get; set; }
    }

    /// <summary>
    /// One spreader frame; the near and far bottom points are kept apart so each end can be matched
    /// to its own top sling.
    /// </summary>
    public sealed class SpreaderInput
    {
        public SpreaderRole Role { get; set; }

        /// <summary>Self-weight of one spreader body in kN (disabled for now; keep 0).</summary>
        public double SpreaderWeightKn { get; set; } = 0;

        /// <summary>Centroid of the spreader body in mm.</summary>
        public Point3d SpreaderCenterMm { get; set; }

        /// <summary>Bottom near point in mm (closer to crane side).</summary>
        public Point3d BottomNearMm { get; set; }

        /// <summary>Bottom far point in mm (farther from crane side).</summary>
        public Point3d BottomFarMm { get; set; }

        /// <summary>Optional lines from near end down to sling obs top (for classification and summary).</summary>
        public IReadOnlyList<Line> TopNearLines { get; set; } = Array.Empty<Line>();

        /// <summary>Optional lines from far end down to sling obs top (for classification and summary).</summary>
        public IReadOnlyList<Line> TopFarLines { get; set; } = Array.Empty<Line>();

        /// <summary>
        /// Optional preferred obs top hook index for the near end (0..3) to avoid matching BottomFar to top near sling.
        /// If set, the solver will prefer matching TopNearLines to this obs hook.
        /// </summary>
        public int TopNearHookIndex { get; set; }

        /// <summary>Optional preferred obs top hook index for the far end (0..3), must differ from TopNearHookIndex.</summary>
        public int TopFarHookIndex { get; set; }
    }

    /// <summary>
    /// Immutable result for one sling: its unit direction, the vertical share of that direction and
    /// the resulting tension in kN.
    /// </summary>
    public readonly struct SlingTensionCalculation
    {
        public SlingTensionCalculation(Vector3d unitDirection, double verticalDirectionRatio, double tensionKn)
        {
            UnitDirection = unitDirection;
            VerticalDirectionRatio = verticalDirectionRatio;
            TensionKn = tensionKn;
        }

        public Vector3d UnitDirection { get; }
        public double VerticalDirectionRatio { get; }
        public double TensionKn { get; }
    }
}
