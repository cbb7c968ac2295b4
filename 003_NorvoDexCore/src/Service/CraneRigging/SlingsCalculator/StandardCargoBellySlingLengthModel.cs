/*
 * Models a sling that loops from an attachment point over the cargo's bounding box and under it.
 * The loop runs down to the top edge at Min.Y, down that face, across the bottom, up the Max.Y
 * face and back to the attachment point. SolveAttachmentZ inverts TotalLoopLengthForHeight by
 * bisection over height above the cargo top, BuildLoopPath draws the same route, and
 * TotalLoopLengthForAttachmentZ measures it for a given height.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingsCalculator;

internal sealed class StandardCargoBellySlingLengthModel
{
    private const int BinarySearchIterations = 64;

    public double SolveAttachmentZ(
        Point3d attachSpreaderLowerPoint,
        BoundingBox cargoBox,
        double slingLengthMm)
    {
        if (MathUtils.LessThanOrEqual(slingLengthMm, 0.0))
            throw new ArgumentException("Belly sling length invalid.", nameof(slingLengthMm));

        // A height of zero gives the shortest loop. Example: an attachment over the box centre
        // with depth 2000 and height 1000 gives 1000 + 1000 + 2000 + 1000 + 1000 = 6000.
        var minimumLength = TotalLoopLengthForHeight(attachSpreaderLowerPoint, cargoBox, 0.0);
        if (MathUtils.LessThanOrEqual(slingLengthMm, minimumLength))
            throw new InvalidOperationException($"Belly sling length is too short for cargo bounding box. Minimum required: {minimumLength:F0} mm.");

        var lower = 0.0;
        // The upper bound starts at least at 1 and doubles until the loop is long enough, which
        // brackets the root for the bisection.
        var upper = Math.Max(1.0, slingLengthMm);
        while (MathUtils.LessThan(TotalLoopLengthForHeight(attachSpreaderLowerPoint, cargoBox, upper), slingLengthMm))
            upper *= 2.0;

        for (var i = 0; i < BinarySearchIterations; i++)
        {
            var heightAboveTop = (lower + upper) * 0.5;
            var length = TotalLoopLengthForHeight(attachSpreaderLowerPoint, cargoBox, heightAboveTop);
            // The result returns early once the length matches within MathUtils tolerance;
            // otherwise the bracket midpoint after 64 halvings is used.
            if (MathUtils.Equals(length, slingLengthMm))
                return cargoBox.Max.Z + heightAboveTop;
            if (MathUtils.LessThan(length, slingLengthMm))
                lower = heightAboveTop;
            else
                upper = heightAboveTop;
        }

        return cargoBox.Max.Z + (lower + upper) * 0.5;
    }

    public IReadOnlyList<Point3d> BuildLoopPath(Point3d attachPoint, BoundingBox cargoBox)
    {
        if (MathUtils.LessThanOrEqual(attachPoint.Z, cargoBox.Max.Z))
            throw new InvalidOperationException("Spreader lower point must be above the cargo bounding box to draw belly slings.");

        // The vertical sides lie in the plane at the clamped X, so an attachment outside the box's
        // X range contacts its nearest X face.
        var xContact = ContactX(attachPoint.X, cargoBox);
        return
        [
            attachPoint,
            new Point3d(xContact, cargoBox.Min.Y, cargoBox.Max.Z),
            new Point3d(xContact, cargoBox.Min.Y, cargoBox.Min.Z),
            new Point3d(xContact, cargoBox.Max.Y, cargoBox.Min.Z),
            new Point3d(xContact, cargoBox.Max.Y, cargoBox.Max.Z),
            attachPoint
        ];
    }

    public double TotalLoopLengthForAttachmentZ(Point3d attachPoint, BoundingBox cargoBox)
    {
        var heightAboveTop = attachPoint.Z - cargoBox.Max.Z;
        // Attachments below the top return negative infinity rather than throwing; tolerance is
        // applied, so a point at the top still gets a length.
        if (MathUtils.LessThan(heightAboveTop, 0.0))
            return double.NegativeInfinity;

        return TotalLoopLengthForHeight(attachPoint, cargoBox, heightAboveTop);
    }

    private static double TotalLoopLengthForHeight(Point3d attachPlan, BoundingBox cargoBox, double heightAboveTop)
    {
        var xContact = ContactX(attachPlan.X, cargoBox);
        var xOffset = attachPlan.X - xContact;
        var yOffsetMin = attachPlan.Y - cargoBox.Min.Y;
        var yOffsetMax = attachPlan.Y - cargoBox.Max.Y;
        // The loop wraps the box in Y: two vertical faces, the bottom span and two slanted legs
        // from the top edges to the attachment point.
        var cargoDepth = cargoBox.Max.Y - cargoBox.Min.Y;
        var cargoHeight = cargoBox.Max.Z - cargoBox.Min.Z;

        return PythagoreanLength(xOffset, yOffsetMin, heightAboveTop) +
               cargoHeight +
               cargoDepth +
               cargoHeight +
               PythagoreanLength(xOffset, yOffsetMax, heightAboveTop);
    }

    /// <summary>
    /// Example: box X 0 to 1000 with attachment X 1500 gives contact 1000, so each leg carries an X
    /// offset of 500.
    /// </summary>
    private static double ContactX(double x, BoundingBox cargoBox) =>
        MathUtils.Clamp(x, cargoBox.Min.X, cargoBox.Max.X);

    private static double PythagoreanLength(double x, double y, double z) =>
        Math.Sqrt(x * x + y * y + z * z);
}
