/*
 * Computes belly-sling leg tensions and hook reactions for a cargo lifted by two belly slings
 * alone. Calculate first validates the input. It then splits the cargo weight bilinearly over four
 * plan anchors built from lifting points P1 and P3 and the cargo bounding box. Each anchor's
 * vertical reaction becomes a tension along the matching free end leg of a belly sling path. The
 * legs and the cargo weight at the COG go to a rigid-body equilibrium check, and the legs plus any
 * sling self-weights are summed per hook.
 */
using NorvoDex.Core.Dto.CraneDto.SlingForceDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.CraneRigging.SlingForces.Helper;
using System.Collections.Generic;
using NorvoDex.Core.Utils;
using System.Linq;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingForces
{
    public sealed class SlingOnlyBellyForceCalculator : ISlingForceCalculator
    {
        private const int BellySlingCount = 2;
        private const int FreeLegsPerSling = 2;
        /// <summary>
        /// Each belly sling contributes the leg at either end of its path, so the four legs pair
        /// one to one with the four distributed vertical reactions.
        /// </summary>
        private const int TotalFreeLegCount = BellySlingCount * FreeLegsPerSling;
        private const string EquilibriumLevelName = "Sling only - Cargo belly sling";

        public SlingForceCalculationResult Calculate(SlingForceInput input)
        {
            string validationError = ValidateInput(input);
            // Validation must come first, because the later steps index LiftingPointsMm[0] and
            // [2], both belly paths and HookIndexByBellySling without bounds checks.
            if (validationError != null) return Infeasible(validationError);

            // A distribution failure is returned through UnableToCalculate, which sets Warning.
            // Validation and tension failures go through Infeasible, which sets Error.
            if (!FourPointBilinearLoadDistributor.TryCalculateVerticalReactions(
                    BuildNormalizedLiftingPoints(input.LiftingPointsMm, input.CargoBoundingBoxMm),
                    input.CargoWeightKn,
                    input.CargoCogMm,
                    out double[] verticalReactionsKn,
                    out FourPointBilinearLoadDistributionError distributionError))
                return UnableToCalculate(BuildDistributionWarningMessage(distributionError));

            if (!TryBuildSlingLegs(input, verticalReactionsKn, out var slingLegResults, out string slingError))
                return Infeasible(slingError);

            // The check receives the cargo weight at the COG plus every leg force at its leg's
            // From point, with the COG as the reference point.
            var equilibrium = RigidBodyEquilibriumChecker.Check(
                EquilibriumLevelName,
                input.CargoCogMm,
                BuildAppliedForces(input, slingLegResults));

            return new SlingForceCalculationResult
            {
                IsFeasible = true,
                IsBalanced = equilibrium.IsBalanced,
                Warning = equilibrium.Warning,
                Slings = slingLegResults,
                HookReactions = CalculateHookReactions(input, slingLegResults),
                Residual = equilibrium.Residual
            };
        }

        /// <summary>
        /// Only P1 and P3 (indices 0 and 2) are used. Each keeps its X and Z, and its Y is replaced
        /// by the box's min and max Y, giving anchors in the order P1-minY, P1-maxY, P3-minY,
        /// P3-maxY. For example, P1 at X 0, P3 at X 5000 and a box spanning Y -1000 to 1000 give
        /// plan anchors (0,-1000), (0,1000), (5000,-1000), (5000,1000).
        /// </summary>
        private static IReadOnlyList<Point3d> BuildNormalizedLiftingPoints(
            IReadOnlyList<Point3d> indexedLiftingPoints,
            BoundingBox cargoBox)
        {
            Point3d p1 = indexedLiftingPoints[0];
            Point3d p3 = indexedLiftingPoints[2];
            return
            [
                new Point3d(p1.X, cargoBox.Min.Y, p1.Z),
                new Point3d(p1.X, cargoBox.Max.Y, p1.Z),
                new Point3d(p3.X, cargoBox.Min.Y, p3.Z),
                new Point3d(p3.X, cargoBox.Max.Y, p3.Z)
            ];
        }

        /// <summary>
        /// One leg runs from the second vertex back to the first, the other from the second-to-last
        /// vertex to the last, so From is always the inner vertex. Sorting by From.Y puts the
        /// lower-Y leg first, matching the minY-then-maxY anchor order.
        /// </summary>
        private static Line[] BuildFreeLegsOrderedByY(IReadOnlyList<Point3d> path)
        {
            var legs = new[]
            {
                new Line(path[1], path[0]),
                new Line(path[path.Count - 2], path[path.Count - 1])
            };

            return legs.OrderBy(leg => leg.From.Y).ToArray();
        }

        private static bool TryBuildSlingLegs(
            SlingForceInput input,
            IReadOnlyList<double> verticalReactionsKn,
            out List<SlingForceResult> results,
            out string error)
        {
            results = new List<SlingForceResult>(TotalFreeLegCount);
            error = null;

            for (int bellySlingIndex = 0; bellySlingIndex < BellySlingCount; bellySlingIndex++)
            {
                Line[] freeLegs = BuildFreeLegsOrderedByY(input.BellySlingPaths[bellySlingIndex]);
                for (int legIndex = 0; legIndex < freeLegs.Length; legIndex++)
                {
                    // Belly sling 0 takes the two P1 anchor reactions and belly sling 1 the two P3
                    // ones. For example, sling 1, leg 0 gives flat index 2, which is the P3 min-Y
                    // reaction, reported as leg 3.
                    int flatSlingIndex = bellySlingIndex * FreeLegsPerSling + legIndex;
                    Line slingLine = freeLegs[legIndex];
                    // Negative reactions are clamped to zero before the tension is derived, so
                    // such a leg is treated as unloaded.
                    double verticalReactionKn = System.Math.Max(0.0, verticalReactionsKn[flatSlingIndex]);
                    if (!SlingTensionCalculator.TryCalculateFromVerticalReaction(
                            verticalReactionKn,
                            slingLine.To - slingLine.From,
                            out var calculation,
                            out var tensionError))
                    {
                        error = BuildSlingTensionError(flatSlingIndex + 1, tensionError);
                        return false;
                    }

                    // Index is 1-based for messages and labels, while SlingLoads address legs by
                    // their 0-based position in this list.
                    results.Add(new SlingForceResult
                    {
                        Index = flatSlingIndex + 1,
                        HookIndex = input.HookIndexByBellySling[bellySlingIndex],
                        SlingLine = slingLine,
                        UnitDirection = calculation.UnitDirection,
                        VerticalReactionKn = verticalReactionKn,
                        TensionKn = calculation.TensionKn
                    });
                }
            }

            return true;
        }

        /// <summary>
        /// Turns a tension failure into a message naming the 1-based leg; any unlisted error value
        /// falls to the generic text.
        /// </summary>
        private static string BuildSlingTensionError(
            int slingLegIndex,
            SlingTensionCalculationError tensionError)
        {
            switch (tensionError)
            {
                case SlingTensionCalculationError.InvalidDirection:
                    return $"Belly sling leg {slingLegIndex} has invalid or zero length.";
                case SlingTensionCalculationError.NotUpward:
                    return $"Belly sling leg {slingLegIndex} is horizontal, downward, or too close to horizontal.";
                case SlingTensionCalculationError.InvalidVerticalReaction:
                    return $"Belly sling leg {slingLegIndex} has an invalid vertical reaction.";
                default:
                    return $"Belly sling leg {slingLegIndex} cannot be calculated.";
            }
        }

        private static IReadOnlyList<HookReactionResult> CalculateHookReactions(
            SlingForceInput input,
            IReadOnlyList<SlingForceResult> slings)
        {
            // Each load's SlingIndex is a 0-based position in slings, bounded to 0..3 by
            // validation, so its weight is credited to the hook that leg hangs from.
            var slingWeightsByHook = input.SlingLoads
                .GroupBy(load => slings[load.SlingIndex].HookIndex)
                .ToDictionary(group => group.Key, group => group.Sum(load => load.WeightKn));

            return slings
                .GroupBy(sling => sling.HookIndex)
                .OrderBy(group => group.Key)
                .Select(group =>
                {
                    // A hook with no sling load gets the default weight of zero.
                    slingWeightsByHook.TryGetValue(group.Key, out var slingWeightKn);
                    // The reaction is the vector sum of its legs' forces on the cargo plus the
                    // slings' self-weight added as +Z. Two belly slings sharing a hook index are
                    // merged into one reaction.
                    return new HookReactionResult
                    {
                        HookIndex = group.Key,
                        ReactionKn = group.Aggregate(Vector3d.Zero, (sum, sling) =>
                            sum + sling.ForceOnCargoKn) + new Vector3d(0, 0, slingWeightKn)
                    };
                })
                .ToArray();
        }

        private static IReadOnlyList<AppliedForceKn> BuildAppliedForces(
            SlingForceInput input,
            IReadOnlyList<SlingForceResult> slingLegResults)
        {
            // The cargo weight acts downward (-Z) at the COG, followed by one entry per leg.
            var forces = new List<AppliedForceKn>(1 + slingLegResults.Count)
            {
                new AppliedForceKn(input.CargoCogMm, new Vector3d(0, 0, -input.CargoWeightKn), "Cargo weight")
            };

            foreach (SlingForceResult sling in slingLegResults)
                forces.Add(new AppliedForceKn(sling.SlingLine.From, sling.ForceOnCargoKn, $"Belly sling leg {sling.Index}"));

            return forces;
        }

        /// <summary>
        /// Returns the message of the first rule that fails, or null when all pass. Checks run in
        /// order, so the null check guards every later member access.
        /// </summary>
        private static string ValidateInput(SlingForceInput input)
        {
            if (input == null) return "Sling force input is required.";
            if (!input.CargoWeightKn.IsFinite() || input.CargoWeightKn <= 0) return "Cargo weight must be a positive finite value.";
            if (!input.CargoCogMm.IsValid || !input.CargoBoundingBoxMm.IsValid) return "Cargo COG and bounding box must be valid.";
            if (input.LiftingPointsMm.Count != 4 || input.LiftingPointsMm.Any(point => !point.IsValid)) return "Four valid indexed lifting points are required.";
            if (input.BellySlingPaths.Count != 2 || input.BellySlingPaths.Any(path => path.Count < 4)) return "Exactly two valid continuous belly sling paths are required.";
            if (input.HookIndexByBellySling.Count != 2 || input.HookIndexByBellySling.Any(index => index < 0)) return "Each belly sling must reference a valid hook index.";
            // Loads may be empty. Each listed load must target one of the four legs and weigh zero
            // or more.
            if (input.SlingLoads.Any(load => load.SlingIndex < 0 || load.SlingIndex >= 4 || !load.WeightKn.IsFinite() || load.WeightKn < 0)) return "Sling loads must reference valid sling legs and have non-negative finite weights.";
            return null;
        }

        private static string BuildDistributionWarningMessage(
            FourPointBilinearLoadDistributionError error)
        {
            // Any error other than CogOutsideRectangle is reported as the anchors not forming a
            // plan rectangle.
            switch (error)
            {
                case FourPointBilinearLoadDistributionError.CogOutsideRectangle:
                    return "Unable to calculate belly sling forces: cargo COG must lie inside the normalized anchor rectangle in plan.";
                default:
                    return "Unable to calculate belly sling forces: normalized P1/P3 anchors must form a rectangle in plan.";
            }
        }

        /// <summary>
        /// Both result builders mark the result neither feasible nor balanced. They differ only in
        /// filling Warning rather than Error.
        /// </summary>
        private static SlingForceCalculationResult UnableToCalculate(string warning) => new SlingForceCalculationResult { IsFeasible = false, IsBalanced = false, Warning = warning };
        private static SlingForceCalculationResult Infeasible(string error) => new SlingForceCalculationResult { IsFeasible = false, IsBalanced = false, Error = error };
    }
}
