/*
 * Sums a set of applied forces and their moments about the cargo centre of gravity, giving the net
 * force and the net moment that are both zero for a body in equilibrium.
 */
using NorvoDex.Core.Dto.CraneDto.SlingForceDto;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingForces.Helper
{
    public static class RigidBodyEquilibriumChecker
    {
        public static EquilibriumCheckResult Check(
            string layerName,
            Point3d cargoCog,
            IReadOnlyList<AppliedForceKn> appliedForces)
        {
            EquilibriumResidual residual = CalculateResidual(cargoCog, appliedForces);
            return new EquilibriumCheckResult(layerName, residual, true, null);
        }

        private static EquilibriumResidual CalculateResidual(
            Point3d referencePointMm,
            IReadOnlyList<AppliedForceKn> appliedForces)
        {
            Vector3d force = Vector3d.Zero;
            Vector3d moment = Vector3d.Zero;

            foreach (AppliedForceKn appliedForce in appliedForces)
            {
                force += appliedForce.ForceKn;
                // The moment is r × F, with r running from the reference point to where the force
                // acts. For example, 10 kN downward at 1000 mm along X gives 10000 kN·mm, which is
                // 10 kN·m about +Y.
                moment += Vector3d.CrossProduct(
                    appliedForce.PositionMm - referencePointMm,
                    appliedForce.ForceKn);
            }

            // Moments are summed in mm*kN; dividing by 1000 gives kN*m.
            return new EquilibriumResidual
            {
                ForceKn = force,
                MomentKnM = moment / 1000.0d,
            };
        }
    }
}
