/*
 * Converts a length between perpendiculars and two drafts given in metres into millimetre points:
 * the aft point is at x = 0 and the forward point at x = Lpp, each with z equal to its draft. For
 * example, 100, 6 and 5.5 give (0,0,6000) and (100000,0,5500).
 */
using Rhino.Geometry;

namespace NorvoDex.Core.Service.VisibilityLine;

public static class VisibilityDraftPoints
{
    private const double MillimetresPerMetre = 1000.0;

    public static bool TryCreate(
        double lppMetres,
        double draftApMetres,
        double draftFpMetres,
        out Point3d aftDraftPoint,
        out Point3d forwardDraftPoint)
    {
        // Both outputs are set first so that a false return leaves them Unset.
        aftDraftPoint = Point3d.Unset;
        forwardDraftPoint = Point3d.Unset;

        if (!IsPositive(lppMetres) || !IsPositive(draftApMetres) || !IsPositive(draftFpMetres))
            return false;

        aftDraftPoint = new Point3d(0.0, 0.0, draftApMetres * MillimetresPerMetre);
        forwardDraftPoint = new Point3d(
            lppMetres * MillimetresPerMetre,
            0.0,
            draftFpMetres * MillimetresPerMetre);
        return true;
    }

    private static bool IsPositive(double value)
    {
        // NaN, either infinity, zero and negative values all fail.
        return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0.0;
    }
}
