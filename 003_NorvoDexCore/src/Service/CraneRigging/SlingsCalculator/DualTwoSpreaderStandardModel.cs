/*
 * Computes rigging geometry for a lift with two lower spreaders, one per pair of lifting points:
 * points 0 and 1 form the south pair and points 2 and 3 form the north pair. Calculate draws a
 * horizontal position axis through the two pair midpoints and hands each pair to CalculateSide.
 * CalculateSide centres that pair's spreader where the line through the COG parallel to the axis
 * crosses the pair's chord, solves one shared cargo-sling attach Z, and stacks the spreader height
 * to reach the upper attach Z. It then places two hook points on the chord and solves a shared
 * hook Z. Each side returns its hook, spreader, four sling lines and four length details, which
 * are tolerance-checked unless sling correction is enabled.
 */
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using NorvoDex.Core.Validators;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator;

internal sealed class DualTwoSpreaderStandardModel
{
    /// <summary>
    /// Per-pair output: the A members belong to lifting point a and the near spreader and hook
    /// points, the B members to b and the far points; cargo lines run from spreader attach to
    /// lifting point and hook lines from upper attach to hook body point.
    /// </summary>
    internal sealed class SideResult
    {
        public HookPlacement Hook { get; set; } = null!;
        public SpreaderPlacement Spreader { get; set; } = null!;
        public Line LineCargoA { get; set; }
        public Line LineCargoB { get; set; }
        public Line LineHookA { get; set; }
        public Line LineHookB { get; set; }
        public SlingLengthDetail SlingCargoA { get; set; } = null!;
        public SlingLengthDetail SlingCargoB { get; set; } = null!;
        public SlingLengthDetail SlingHookA { get; set; } = null!;
        public SlingLengthDetail SlingHookB { get; set; } = null!;
    }

    public (SideResult South, SideResult North) Calculate(RiggingGeometryInput input, IReadOnlyList<Point3d> liftingPoints)
    {
        // Only the first four lifting points are read, so the list is expected to hold at least
        // four in south-pair-then-north-pair order.
        var p0 = liftingPoints[0]; var p1 = liftingPoints[1]; var p2 = liftingPoints[2]; var p3 = liftingPoints[3];
        var southMid = new Point3d((p0.X + p1.X) / 2.0, (p0.Y + p1.Y) / 2.0, (p0.Z + p1.Z) / 2.0);
        var northMid = new Point3d((p2.X + p3.X) / 2.0, (p2.Y + p3.Y) / 2.0, (p2.Z + p3.Z) / 2.0);

        // The test uses X and Y only, so midpoints that differ only in height are also rejected
        // because the axis must be horizontal.
        if (MathUtils.IsZero(northMid.X - southMid.X) && MathUtils.IsZero(northMid.Y - southMid.Y))
            throw new ArgumentException("Lifting point pair midpoints are too close to define a position axis.", nameof(input));

        // Position axis: runs from the south pair midpoint to the north pair midpoint.
        // Each pair's spreader is centred where the line through the COG along this axis
        // crosses the pair's chord.
        var axisYaw = Math.Atan2(northMid.Y - southMid.Y, northMid.X - southMid.X);
        // A unit plan vector along the axis, so the cross products in CalculateSide compare
        // directions without scaling by axis length.
        var along = new Vector3d(Math.Cos(axisYaw), Math.Sin(axisYaw), 0);
        var cog = input.CargoCog;

        // The south pair gets the near sling roles and the north pair the far ones; both hook
        // slings of a side share one top role.
        var south = CalculateSide(input, p0, p1, along, cog,
            SlingRole.BottomNearFront, SlingRole.BottomNearBack, SlingRole.TopNear);
        var north = CalculateSide(input, p2, p3, along, cog,
            SlingRole.BottomFarFront, SlingRole.BottomFarBack, SlingRole.TopFar);

        return (south, north);
    }

    // The spreader lies along the pair's line (not COG-aligned).
    // For positionK along the chord: P = start + positionK·(end−start).
    // Solving: positionK·(along × chord) = −(along × (start−COG)).
    private static SideResult CalculateSide(
        RiggingGeometryInput input, Point3d a, Point3d b, Vector3d along, Point3d cog,
        SlingRole cargoRoleA, SlingRole cargoRoleB, SlingRole hookRole)
    {
        // The same lower spreader data sizes both sides, and a null value stops the calculation
        // before any geometry is built.
        var lower = input.LowerSpreaderData ?? throw new ArgumentException("Lower spreader data is required.", nameof(input));
        var chord = b - a;
        // Only the plan extent of the chord matters, because yaw comes from its X and Y and a
        // vertical pair has no heading.
        if (MathUtils.IsZero(chord.X) && MathUtils.IsZero(chord.Y))
            throw new ArgumentException("Lifting point pair is too close to define a spreader axis.", nameof(input));

        var yaw = Math.Atan2(chord.Y, chord.X);
        var yaw2Vec = new Vector3d(Math.Cos(yaw), Math.Sin(yaw), 0);

        // Example with along = (1,0), a = (0,−1000), b = (0,1000) and COG = (0,200): chord =
        // (0,2000), so cross = −2000; wx = 0 and wy = −1200, so positionK = −1200 / −2000 = 0.6,
        // which puts the centre at (0,200), in line with the COG.
        var cross = along.X * -chord.Y - (-chord.X) * along.Y;
        if (MathUtils.IsZero(cross))
            throw new InvalidOperationException("This pair's line is parallel to the position axis; cannot place the spreader.");

        var wx = a.X - cog.X;
        var wy = a.Y - cog.Y;
        var positionK = (along.X * wy - along.Y * wx) / cross;

        // The 1e-6 tolerance lets the centre land exactly on a chord end without tripping the
        // range check.
        if (MathUtils.LessThan(positionK, 0.0, 1e-6) || MathUtils.GreaterThan(positionK, 1.0, 1e-6))
            throw new InvalidOperationException("The COG-aligned position axis does not cross this pair's segment; cannot keep both slings in tension without tilting the cargo.");

        // The centre is kept at Z 0 here; the spreader height is fixed only after the sling solve.
        var spreaderCenter = new Point3d(
            a.X + positionK * chord.X,
            a.Y + positionK * chord.Y,
            0.0);

        // Near and Far are added to the centre along the chord direction with their own signs, so
        // a negative offset moves the point back toward a.
        var bottomOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(lower.BottomPointOffsetsMm, nameof(lower.BottomPointOffsetsMm));
        var topOffsets = AttachmentOffsets.FromSpreaderSelectedOffsets(lower.TopPointOffsetsMm, nameof(lower.TopPointOffsetsMm));

        // Spreader attach along the chord at the selected Near/Far distances from spreader center.
        var sNear = new Point3d(spreaderCenter.X + bottomOffsets.Near * yaw2Vec.X, spreaderCenter.Y + bottomOffsets.Near * yaw2Vec.Y, 0.0);
        var sFar  = new Point3d(spreaderCenter.X + bottomOffsets.Far * yaw2Vec.X,  spreaderCenter.Y + bottomOffsets.Far * yaw2Vec.Y,  0.0);

        // Sling: from sNear/sFar to cargo end a/b. Solver picks one shared Z for both slings.
        var lowerAttachZ = SlingMath.SolveSharedAttachZ(
            new[] { (SlingMath.PlanDistance(sNear, a), a.Z), (SlingMath.PlanDistance(sFar, b), b.Z) },
            input.SlingLengthToCargoMm, "sling to cargo");

        // The A cargo sling pairs sNear with lifting point a and the B sling pairs sFar with b,
        // both at the solved Z.
        var lAttachA = new Point3d(sNear.X, sNear.Y, lowerAttachZ);
        var lAttachB = new Point3d(sFar.X, sFar.Y, lowerAttachZ);

        // Example: attach Z 5000, raise 100, height 600 and drop 50 give a bottom face at 4900, an
        // upper attach at 5450 and a spreader centre at 5200.
        var bottomFaceZ = lowerAttachZ - lower.BottomPointRaiseMm;
        var upperAttachZ = bottomFaceZ + lower.HeightMm - lower.TopPointDropMm;

        // Upper attach Near/Far offsets are measured from spreader center along the pair line.
        var uAttach0 = new Point3d(spreaderCenter.X + topOffsets.Near * yaw2Vec.X, spreaderCenter.Y + topOffsets.Near * yaw2Vec.Y, upperAttachZ);
        var uAttach1 = new Point3d(spreaderCenter.X + topOffsets.Far * yaw2Vec.X,  spreaderCenter.Y + topOffsets.Far * yaw2Vec.Y,  upperAttachZ);

        // Hook points lie on the pair's line at the hook point X offset either side of spreader center.
        var hookConfig = CraneHookConfigProvider.Get();
        // Unlike the attach offsets, the hook offset is subtracted for the near point and added
        // for the far one, so the two hook points straddle the centre symmetrically, two offsets
        // apart.
        var hookOffsetX = hookConfig.HookPointOffsetXMm;
        var hookNear = new Point3d(spreaderCenter.X - hookOffsetX * yaw2Vec.X, spreaderCenter.Y - hookOffsetX * yaw2Vec.Y, 0.0);
        var hookFar  = new Point3d(spreaderCenter.X + hookOffsetX * yaw2Vec.X,  spreaderCenter.Y + hookOffsetX * yaw2Vec.Y,  0.0);

        // Both hook points share one attachment Z.
        var hookAttachZ = SlingMath.SolveSharedAttachZ(
            new[] { (SlingMath.PlanDistance(hookNear, uAttach0), upperAttachZ), (SlingMath.PlanDistance(hookFar, uAttach1), upperAttachZ) },
            input.SlingLengthSpreaderToHookMm, "sling spreader-to-hook");

        // Hook reference sits below the attachment Z by the hook point Z offset.
        var hookReference = new Point3d(spreaderCenter.X, spreaderCenter.Y, hookAttachZ - hookConfig.HookPointOffsetZMm);

        // Hook body points sit at the solved hook attach Z above the plan positions used for the
        // solve, so the hook slings drawn below match the distances fed to the solver.
        var hookBodyNear = new Point3d(hookNear.X, hookNear.Y, hookAttachZ);
        var hookBodyFar = new Point3d(hookFar.X, hookFar.Y, hookAttachZ);

        // Hook and spreader both take the chord yaw in degrees, which keeps the hook aligned with
        // its pair's line.
        var hook = new HookPlacement
        {
            Reference = hookReference,
            Points = new[] { hookBodyNear, hookBodyFar },
            YawDeg = yaw * 180.0 / Math.PI
        };

        // The spreader stays level with zero Y rotation, and its centre is at mid-height of the
        // body above the bottom face.
        var spreader = new SpreaderPlacement
        {
            Center = new Point3d(spreaderCenter.X, spreaderCenter.Y, bottomFaceZ + lower.HeightMm / 2.0),
            RotationZDeg = yaw * 180.0 / Math.PI,
            RotationYDeg = 0,
            Role = SpreaderRole.Lower
        };

        // LengthMm is the 3D length of the line actually built, and InputLengthMm is the requested
        // length; both are passed to the validator.
        var cargoALen = new SlingLengthDetail { Role = cargoRoleA, LengthMm = lAttachA.DistanceTo(a), InputLengthMm = input.SlingLengthToCargoMm };
        var cargoBLen = new SlingLengthDetail { Role = cargoRoleB, LengthMm = lAttachB.DistanceTo(b), InputLengthMm = input.SlingLengthToCargoMm };
        // Both hook slings carry the side's single top role, so a side reports TopNear twice on
        // the south and TopFar twice on the north.
        var hookALen = new SlingLengthDetail { Role = hookRole, LengthMm = hookBodyNear.DistanceTo(uAttach0), InputLengthMm = input.SlingLengthSpreaderToHookMm };
        var hookBLen = new SlingLengthDetail { Role = hookRole, LengthMm = hookBodyFar.DistanceTo(uAttach1), InputLengthMm = input.SlingLengthSpreaderToHookMm };
        // With correction enabled, the lengths are returned without the tolerance check.
        if (!input.EnableSlingsCorrection)
        {
            SlingLengthToleranceValidator.ThrowIfExceeded(
                new[] { cargoALen, cargoBLen, hookALen, hookBLen },
                input.SlingLengthToleranceMm);
        }

        return new SideResult
        {
            Hook = hook,
            Spreader = spreader,
            LineCargoA = new Line(lAttachA, a),
            LineCargoB = new Line(lAttachB, b),
            LineHookA = new Line(uAttach0, hookBodyNear),
            LineHookB = new Line(uAttach1, hookBodyFar),
            SlingCargoA = cargoALen,
            SlingCargoB = cargoBLen,
            SlingHookA = hookALen,
            SlingHookB = hookBLen
        };
    }
}
