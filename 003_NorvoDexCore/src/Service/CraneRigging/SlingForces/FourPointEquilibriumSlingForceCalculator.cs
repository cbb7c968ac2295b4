/*
 * Computes the tension in each of four straight slings lifting one cargo, then checks that the
 * result is in equilibrium. It validates the input and splits the cargo weight into four vertical
 * reactions at the lifting points. It adds any shackle weights to those reactions and turns each
 * reaction into a sling tension along that sling's line. It then passes cargo weight, shackle
 * weights and sling forces to the rigid-body checker and sums the sling forces per hook. Bad input
 * or sling geometry gives an Error result; a failed load split gives a Warning result.
 */
using NorvoDex.Core.Dto.CraneDto.SlingForceDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.CraneRigging.SlingForces.Helper;
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Service.CraneRigging.SlingForces;

/// <summary>
/// Solver-centric sling-force calculation surface.
/// </summary>
public sealed class FourPointEquilibriumSlingForceCalculator : ISlingForceCalculator
{
    /// <summary>
    /// Label passed to the equilibrium checker to name this load layer in its result.
    /// </summary>
    private const string CargoToSlingLevel = "cargo four-point sling layer";

    public SlingForceCalculationResult Calculate(SlingForceInput input)
    {
        string? validationError = ValidateInput(input);
        if (validationError != null)
        {
            return Infeasible(validationError);
        }

        // Only the cargo weight is split here; the COG must lie inside the lifting-point rectangle
        // in plan, or a distribution error is reported.
        if (!FourPointBilinearLoadDistributor.TryCalculateVerticalReactions(
                input.LiftingPointsMm,
                input.CargoWeightKn,
                input.CargoCogMm,
                out double[] verticalReactionsKn,
                out FourPointBilinearLoadDistributionError distributionError))
        {
            return UnableToCalculate(BuildDistributionWarningMessage(distributionError));
        }

        // Must run before TryBuildSlings so that tensions carry the shackle weights. It changes
        // the reaction array in place.
        AddShackleLoads(input.ShackleLoads, verticalReactionsKn);

        if (!TryBuildSlings(
                input,
                verticalReactionsKn,
                out List<SlingForceResult> slings,
                out string? slingError))
        {
            return Infeasible(slingError);
        }

        // The check does not change IsFeasible. An unbalanced residual only sets IsBalanced and
        // Warning, and the slings are still returned.
        EquilibriumCheckResult equilibriumCheck = RigidBodyEquilibriumChecker.Check(
            CargoToSlingLevel,
            input.CargoCogMm,
            BuildAppliedForces(input, slings));

        return new SlingForceCalculationResult
        {
            IsFeasible = true,
            IsBalanced = equilibriumCheck.IsBalanced,
            Warning = equilibriumCheck.Warning,
            Slings = slings,
            HookReactions = GroupReactionsByHook(input, slings),
            Residual = equilibriumCheck.Residual
        };
    }

    private static bool TryBuildSlings(
        SlingForceInput input,
        IReadOnlyList<double> verticalReactionsKn,
        out List<SlingForceResult> slings,
        out string? error)
    {
        slings = new List<SlingForceResult>(4);
        error = null;

        // The fixed count of four relies on ValidateInput having checked four sling lines and four
        // hook indices. The loop stops at the first sling whose tension fails.
        for (int i = 0; i < 4; i++)
        {
            Rhino.Geometry.Line line = input.SlingLines[i];
            // Negative reactions are clamped to zero before the tension is solved, and the clamped
            // value is what gets reported.
            double vertical = Math.Max(0.0, verticalReactionsKn[i]);
            if (!SlingTensionCalculator.TryCalculateFromVerticalReaction(
                    vertical,
                    line.To - line.From,
                    out SlingTensionCalculation tension,
                    out SlingTensionCalculationError tensionError))
            {
                // Sling numbers in messages and results are 1-based, so index 0 is reported as
                // Sling 1.
                error = BuildSlingTensionError(i + 1, tensionError);
                return false;
            }

            slings.Add(new SlingForceResult
            {
                Index = i + 1,
                HookIndex = input.HookIndexBySling[i],
                SlingLine = line,
                UnitDirection = tension.UnitDirection,
                VerticalReactionKn = vertical,
                TensionKn = tension.TensionKn
            });
        }

        return true;
    }

    private static string BuildSlingTensionError(int slingIndex, SlingTensionCalculationError tensionError)
    {
        return tensionError switch
        {
            SlingTensionCalculationError.InvalidDirection => $"Sling {slingIndex} has invalid or zero length.",
            SlingTensionCalculationError.NotUpward => $"Sling {slingIndex} is horizontal, downward, or too close to horizontal.",
            SlingTensionCalculationError.InvalidVerticalReaction => $"Sling {slingIndex} has an invalid vertical reaction.",
            _ => $"Sling {slingIndex} cannot be calculated."
        };
    }

    private static List<HookReactionResult> GroupReactionsByHook(
        SlingForceInput input,
        IReadOnlyList<SlingForceResult> slings)
    {
        // Sums sling self-weights per hook by mapping each load's sling index to that sling's
        // hook. Several loads on one sling, or on slings sharing a hook, add together.
        Dictionary<int, double> slingWeightsByHook = input.SlingLoads
            .GroupBy(load => input.HookIndexBySling[load.SlingIndex])
            .ToDictionary(group => group.Key, group => group.Sum(load => load.WeightKn));

        // Result order follows ascending hook index, not sling order. Only hooks that have at
        // least one sling appear.
        return slings
            .GroupBy(sling => sling.HookIndex)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                // A hook with no sling loads leaves the weight at its default of 0.
                slingWeightsByHook.TryGetValue(group.Key, out double hookSlingWeightKn);

                // The reaction is the vector sum of the slings' ForceOnCargoKn for this hook, plus
                // the hook's summed sling weight as a +Z component.
                return new HookReactionResult
                {
                    HookIndex = group.Key,
                    ReactionKn = group.Aggregate(Rhino.Geometry.Vector3d.Zero, (sum, sling) => sum + sling.ForceOnCargoKn) +
                        new Rhino.Geometry.Vector3d(0.0, 0.0, hookSlingWeightKn)
                };
            })
            .ToList();
    }

    private static List<AppliedForceKn> BuildAppliedForces(SlingForceInput input, IReadOnlyList<SlingForceResult> slingResults)
    {
        // Capacity is one cargo weight, plus one entry per shackle and one per sling.
        List<AppliedForceKn> appliedForces = new(1 + input.ShackleLoads.Count + slingResults.Count)
        {
            new AppliedForceKn(
                input.CargoCogMm,
                new Rhino.Geometry.Vector3d(0.0, 0.0, -input.CargoWeightKn),
                "Cargo weight")
        };

        foreach (ShackleLoad load in input.ShackleLoads)
        {
            // Shackle weights act straight down at their lifting point. For example, a 1.5 kN
            // shackle at index 1 adds (0, 0, -1.5) at the second point, labelled "Cargo shackle
            // 2".
            appliedForces.Add(new AppliedForceKn(
                input.LiftingPointsMm[load.LiftingPointIndex],
                new Rhino.Geometry.Vector3d(0.0, 0.0, -load.WeightKn),
                $"Cargo shackle {load.LiftingPointIndex + 1}"));
        }

        foreach (SlingForceResult sling in slingResults)
        {
            // Each sling force is applied at the sling line's From point, so that point is used as
            // the attachment on the cargo for moments about the COG.
            appliedForces.Add(new AppliedForceKn(sling.SlingLine.From, sling.ForceOnCargoKn, $"Sling {sling.Index}"));
        }

        return appliedForces;
    }

    private static string BuildDistributionWarningMessage(FourPointBilinearLoadDistributionError distributionError)
    {
        // Any error other than CogOutsideRectangle is reported as a non-rectangular lifting-point
        // layout.
        return distributionError switch
        {
            FourPointBilinearLoadDistributionError.CogOutsideRectangle =>
                "Unable to calculate sling forces: the combined rig-system COG must lie inside the lifting-point rectangle in plan.",
            _ =>
                "Unable to calculate sling forces: the four lifting points must form a rectangle in plan."
        };
    }

    private static void AddShackleLoads(
        IReadOnlyList<ShackleLoad> shackleLoads,
        double[] verticalReactionsKn)
    {
        foreach (ShackleLoad load in shackleLoads)
        {
            // The index was range-checked in ValidateInput. For example, a reaction of 25 kN plus
            // a 1.5 kN shackle becomes 26.5 kN.
            verticalReactionsKn[load.LiftingPointIndex] += load.WeightKn;
        }
    }

    /// <summary>
    /// Returns the first failing rule as a message, or null when the input passes.
    /// </summary>
    private static string? ValidateInput(SlingForceInput? input)
    {
        if (input == null)
        {
            return "Sling force input is required.";
        }

        if (!MathUtils.IsFinite(input.CargoWeightKn) || input.CargoWeightKn <= 0.0)
        {
            return "Cargo weight must be a positive finite value.";
        }

        if (!input.CargoCogMm.IsValid)
        {
            return "Cargo COG is invalid.";
        }

        // The bound uses the actual SlingLines count, so this check holds even before the exact
        // count of four is enforced below.
        if (input.SlingLoads.Any(load =>
                load.SlingIndex < 0 ||
                load.SlingIndex >= input.SlingLines.Count ||
                !MathUtils.IsFinite(load.WeightKn) ||
                load.WeightKn < 0.0))
        {
            return "Sling loads must reference valid sling indices and have non-negative finite weights.";
        }

        if (input.ShackleLoads.Any(load =>
                load.LiftingPointIndex < 0 ||
                load.LiftingPointIndex >= input.LiftingPointsMm.Count ||
                !MathUtils.IsFinite(load.WeightKn) ||
                load.WeightKn < 0.0))
        {
            return "Shackle loads must reference valid lifting-point indices and have non-negative finite weights.";
        }

        // Runs after the load index checks. Those checks compare against the real list counts, so
        // a wrong count cannot cause out-of-range indexing above.
        if (input.LiftingPointsMm.Count != 4 || input.SlingLines.Count != 4)
        {
            return "Straight slings-only calculation requires exactly four lifting points and four sling lines.";
        }

        if (input.LiftingPointsMm.Any(point => !point.IsValid))
        {
            return "Each lifting point must be valid.";
        }

        // Hook indices are only required to be non-negative; they have no upper bound and need not
        // be contiguous.
        if (input.HookIndexBySling.Count != 4 || input.HookIndexBySling.Any(index => index < 0))
        {
            return "Each sling must reference a valid hook index.";
        }

        return null;
    }

    /// <summary>
    /// Used when the load split fails. It sets Warning rather than Error and leaves Residual unset.
    /// </summary>
    private static SlingForceCalculationResult UnableToCalculate(string warning)
    {
        return new SlingForceCalculationResult
        {
            IsFeasible = false,
            IsBalanced = false,
            Warning = warning
        };
    }

    /// <summary>
    /// Used for input or tension failures. It sets Error and an empty residual.
    /// </summary>
    private static SlingForceCalculationResult Infeasible(string? error)
    {
        return new SlingForceCalculationResult
        {
            IsFeasible = false,
            IsBalanced = false,
            Error = error,
            Residual = new EquilibriumResidual()
        };
    }
}
