/*
 * Computes sling tensions and hook reactions for a rig in which one cargo hangs from two lower
 * spreaders, each carrying two bottom slings and one or more top slings on each side. Calculate
 * validates the input, splits the cargo weight over the four lifting points, adds shackle weights,
 * and turns each point's vertical reaction into a bottom sling tension. Each spreader is then
 * treated as a beam: its two bottom reactions and its own weight give support reactions at the top
 * attach points, which are shared evenly among that side's top slings. Rigid-body equilibrium is
 * then checked for the cargo and for each spreader, and the top sling forces are summed per hook.
 * Any failure returns early with an infeasible result rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.CraneDto.SlingForceDto;
using NorvoDex.Core.Service.Abstraction;
using NorvoDex.Core.Service.CraneRigging.SlingForces.Helper;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Core.Service.CraneRigging.SlingForces;

public sealed class TwoSpreaderEquilibriumSlingForceCalculator : ISlingForceCalculator
{
    /// <summary>
    /// Labels for the three equilibrium checks. They appear in the results in the order cargo, near
    /// spreader, far spreader.
    /// </summary>
    private const string CargoToSpreaderBottomLevel = "cargo to spreader-bottom layer";
    private const string NearSpreaderLevel = "near spreader layer";
    private const string FarSpreaderLevel = "far spreader layer";

    public SlingForceCalculationResult Calculate(SlingForceInput input)
    {
        // ValidateInput returns only the first problem it finds, or null when the input passes
        // every check. Its checks let later code index the four lifting points and two spreaders,
        // and divide by the top-sling counts, without further guards.
        string validationError = ValidateInput(input);
        if (validationError is not null)
        {
            return Infeasible(validationError);
        }

        // Shares the cargo weight among the four lifting points. This fails when the points do not
        // form a rectangle in plan or the COG falls outside it. The reactions array is then
        // modified in place by AddShackleLoads and read again by the spreader loop.
        if (!FourPointBilinearLoadDistributor.TryCalculateVerticalReactions(
                input.LiftingPointsMm,
                input.CargoWeightKn,
                input.CargoCogMm,
                out double[] verticalReactionsKn,
                out FourPointBilinearLoadDistributionError distributionError))
        {
            return UnableToCalculate(BuildDistributionWarningMessage(distributionError));
        }

        // Shackle weights are added after the distribution. Each shackle's weight therefore goes
        // wholly onto its own lifting point instead of being shared across all four.
        AddShackleLoads(input.ShackleLoads, verticalReactionsKn);

        if (!TryBuildBottomSlings(input, verticalReactionsKn, out List<SlingForceResult> bottomSlings, out string bottomError))
        {
            return Infeasible(bottomError);
        }

        var topSlings = new List<SlingForceResult>(4);
        var spreaderLevelChecks = new List<EquilibriumCheckResult>(2);
        // Bottom slings are numbered 1 to 4, so top-sling numbering starts at 5. It continues
        // across both spreaders through the ref argument.
        int nextSlingIndex = 5;

        for (int spreaderIndex = 0; spreaderIndex < 2; spreaderIndex++)
        {
            SpreaderInput spreader = input.Spreaders[spreaderIndex];
            // Spreader 0 takes lifting points and bottom slings 0 and 1, and spreader 1 takes 2
            // and 3. The lifting-point order must therefore pair up by spreader.
            int baseIndex = spreaderIndex * 2;

            double bottomNearKn = verticalReactionsKn[baseIndex];
            double bottomFarKn = verticalReactionsKn[baseIndex + 1];

            Vector3d spanVector = spreader.BottomFarMm - spreader.BottomNearMm;
            double spanLengthMm = spanVector.Length;

            // Guards the division on the next line. A span of 1e-6 mm or less would give an
            // infinite or undefined unit vector.
            if (spanLengthMm <= 1e-6)
            {
                return UnableToCalculate("Unable to calculate spreader forces: bottom attach points must be distinct.");
            }

            Vector3d spanUnit = spanVector / spanLengthMm;
            double pNearMm = 0.0;
            double pFarMm = spanLengthMm;
            // Every point is projected onto the bottom-near to bottom-far axis to get a 1D beam
            // coordinate. For example, with near (0,0,0), far (4000,0,0) and centre (2000,0,300),
            // pCog is 2000. Only the first line of each top side sets the support positions, while
            // any extra lines still enter the spreader equilibrium check.
            double pCogMm = (spreader.SpreaderCenterMm - spreader.BottomNearMm) * spanUnit;
            double pTopNearMm = (spreader.TopNearLines[0].From - spreader.BottomNearMm) * spanUnit;
            double pTopFarMm = (spreader.TopFarLines[0].From - spreader.BottomNearMm) * spanUnit;

            // The beam loads are the raw reactions array values after shackle loads are added, not
            // the clamped values used for the bottom sling tensions.
            var external = new[]
            {
                (PositionMm: pNearMm, LoadKn: bottomNearKn),
                (PositionMm: pFarMm, LoadKn: bottomFarKn),
                (PositionMm: pCogMm, LoadKn: spreader.SpreaderWeightKn)
            };

            if (!TwoSupportBeamEquilibriumSolver.TryCalculateSupportReactions(
                    pTopNearMm,
                    pTopFarMm,
                    external,
                    out double topNearReactionKn,
                    out double topFarReactionKn,
                    out TwoSupportBeamEquilibriumError beamError))
            {
                return UnableToCalculate(BuildBeamEquilibriumWarningMessage(beamError));
            }

            // Turns the two beam support reactions into top-sling results. The ref index keeps
            // numbering consecutive, so the first spreader's slings might be 5 to 6 and the
            // second's 7 to 8.
            if (!TryBuildTopSlings(
                    spreader,
                    topNearReactionKn,
                    topFarReactionKn,
                    ref nextSlingIndex,
                    out List<SlingForceResult> spreaderTopSlings,
                    out string topError))
            {
                return Infeasible(topError);
            }

            topSlings.AddRange(spreaderTopSlings);

            string spreaderLabel = spreaderIndex == 0 ? NearSpreaderLevel : FarSpreaderLevel;
            // Picks bottom slings 1 to 2 for the near spreader and 3 to 4 for the far one,
            // matching baseIndex.
            var bottomForSpreader = bottomSlings.Skip(baseIndex).Take(2).ToList();
            spreaderLevelChecks.Add(RigidBodyEquilibriumChecker.Check(
                spreaderLabel,
                spreader.SpreaderCenterMm,
                BuildSpreaderLevelForces(spreader, bottomForSpreader, spreaderTopSlings)));
        }

        var allSlings = new List<SlingForceResult>(bottomSlings.Count + topSlings.Count);
        allSlings.AddRange(bottomSlings);
        allSlings.AddRange(topSlings);

        // Moments for the cargo check are taken about the cargo COG. This check's residual also
        // becomes the overall Residual.
        EquilibriumCheckResult cargoCheck = RigidBodyEquilibriumChecker.Check(
            CargoToSpreaderBottomLevel,
            input.CargoCogMm,
            BuildCargoLevelForces(input, bottomSlings));

        var equilibriumChecks = new List<EquilibriumCheckResult>(3) { cargoCheck };
        equilibriumChecks.AddRange(spreaderLevelChecks);

        bool isBalanced = equilibriumChecks.All(check => check.IsBalanced);
        // The reported warning comes from the first unbalanced check, in the order cargo, near
        // spreader, far spreader.
        string warning = equilibriumChecks.FirstOrDefault(check => !check.IsBalanced).Warning;

        return new SlingForceCalculationResult
        {
            IsFeasible = true,
            IsBalanced = isBalanced,
            Warning = warning,
            Slings = allSlings,
            HookReactions = GroupTopReactionsByHook(input, topSlings),
            Residual = cargoCheck.Residual,
            EquilibriumChecks = equilibriumChecks
        };
    }

    /// <summary>
    /// Builds the four bottom slings from the first four entries of SlingLines, pairing each with
    /// the same-index lifting-point reaction.
    /// </summary>
    private static bool TryBuildBottomSlings(
        SlingForceInput input,
        IReadOnlyList<double> verticalReactionsKn,
        out List<SlingForceResult> slings,
        out string error)
    {
        slings = new List<SlingForceResult>(4);
        error = null;

        for (int i = 0; i < 4; i++)
        {
            Line spreaderToCargoLine = input.SlingLines[i];
            // Sling lines are given running down from the spreader to the cargo. Reversing them puts
            // From on the cargo and To on the spreader, so the spreader-side and cargo-side forces below use
            // To and From respectively.
            var cargoLeavingLine = new Line(spreaderToCargoLine.To, spreaderToCargoLine.From);
            // A negative vertical reaction is clamped to zero, so that sling carries no tension
            // instead of a compressive force.
            double reactionKn = Math.Max(0.0, verticalReactionsKn[i]);

            // The tension is derived from the vertical reaction and the cargo-to-spreader
            // direction. This fails when the line is zero-length, not upward, or too close to
            // horizontal.
            if (!SlingTensionCalculator.TryCalculateFromVerticalReaction(
                    reactionKn,
                    cargoLeavingLine.To - cargoLeavingLine.From,
                    out SlingTensionCalculation tensionCalc,
                    out SlingTensionCalculationError tensionError))
            {
                error = BuildSlingTensionError($"Bottom sling {i + 1}", tensionError);
                return false;
            }

            slings.Add(new SlingForceResult
            {
                Index = i + 1,
                HookIndex = -1,
                SlingLine = cargoLeavingLine,
                UnitDirection = tensionCalc.UnitDirection,
                VerticalReactionKn = reactionKn,
                TensionKn = tensionCalc.TensionKn
            });
        }

        return true;
    }

    /// <summary>
    /// Stops at the first top sling that cannot be calculated. In that case the partly filled list
    /// is discarded by the caller.
    /// </summary>
    private static bool TryBuildTopSlings(
        SpreaderInput spreader,
        double reactionNearKn,
        double reactionFarKn,
        ref int nextIndex,
        out List<SlingForceResult> slings,
        out string error)
    {
        slings = new List<SlingForceResult>(spreader.TopNearLines.Count + spreader.TopFarLines.Count);
        error = null;
        // Each side's support reaction is shared equally among that side's lines; for example, 120
        // kN over two near lines gives 60 kN each. Validation guarantees that each count is at
        // least one.
        double nearPerSling = reactionNearKn / spreader.TopNearLines.Count;

        foreach (Line line in spreader.TopNearLines)
        {
            if (!TryBuildTopSling(nextIndex++, spreader.TopNearHookIndex, line, nearPerSling, "Top-near sling", out SlingForceResult sling, out error))
            {
                return false;
            }

            slings.Add(sling);
        }

        double farPerSling = reactionFarKn / spreader.TopFarLines.Count;
        foreach (Line line in spreader.TopFarLines)
        {
            if (!TryBuildTopSling(nextIndex++, spreader.TopFarHookIndex, line, farPerSling, "Top-far sling", out SlingForceResult sling, out error))
            {
                return false;
            }

            slings.Add(sling);
        }

        return true;
    }

    private static bool TryBuildTopSling(int index, int hookIndex, Line line, double reactionKn, string label, out SlingForceResult sling, out string error)
    {
        sling = null;
        error = null;

        // Top lines run from the spreader attach point (From) upward to the hook side (To). The
        // tension calculation needs that direction to point upward.
        if (!SlingTensionCalculator.TryCalculateFromVerticalReaction(reactionKn, line.To - line.From, out SlingTensionCalculation tensionCalc, out SlingTensionCalculationError tensionError))
        {
            error = BuildSlingTensionError(label, tensionError);
            return false;
        }

        sling = new SlingForceResult
        {
            Index = index,
            HookIndex = hookIndex,
            SlingLine = line,
            UnitDirection = tensionCalc.UnitDirection,
            VerticalReactionKn = reactionKn,
            TensionKn = tensionCalc.TensionKn
        };

        return true;
    }

    private static List<HookReactionResult> GroupTopReactionsByHook(
        SlingForceInput input,
        IReadOnlyList<SlingForceResult> topSlings)
    {
        // Rebuilds a zero-based position for every top line in creation order (near lines, then
        // far lines, spreader by spreader), mapped to its hook. This mirrors how TryBuildTopSlings
        // numbers them. Position 0 is therefore the first top sling, which has Index 5.
        var slingIndexToHookIndex = new Dictionary<int, int>();
        int nextSlingIndex = 0;
        foreach (SpreaderInput spreader in input.Spreaders)
        {
            foreach (Line _ in spreader.TopNearLines)
            {
                slingIndexToHookIndex[nextSlingIndex++] = spreader.TopNearHookIndex;
            }

            foreach (Line _ in spreader.TopFarLines)
            {
                slingIndexToHookIndex[nextSlingIndex++] = spreader.TopFarHookIndex;
            }
        }

        // Sums extra sling weights per hook. Entries whose index has no matching top line are
        // dropped by the Where, so they count toward no hook.
        Dictionary<int, double> slingWeightsByHook = input.SlingLoads
            .Where(load => slingIndexToHookIndex.ContainsKey(load.SlingIndex))
            .GroupBy(load => slingIndexToHookIndex[load.SlingIndex])
            .ToDictionary(group => group.Key, group => group.Sum(load => load.WeightKn));

        return topSlings
            .GroupBy(sling => sling.HookIndex)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                // Hooks with no sling loads get zero added, because TryGetValue leaves the out
                // value at its default.
                slingWeightsByHook.TryGetValue(group.Key, out double slingWeightKn);

                // Adds up the force vectors of every top sling on this hook, then adds the hook's
                // sling weight as a +Z component. Results are ordered by hook index.
                var forceOnHook = group.Aggregate(Vector3d.Zero, (sum, sling) => sum + sling.ForceOnCargoKn);
                return new HookReactionResult
                {
                    HookIndex = group.Key,
                    ReactionKn = forceOnHook + new Vector3d(0.0, 0.0, slingWeightKn)
                };
            })
            .ToList();
    }

    /// <summary>
    /// Collects every force on the cargo: its weight at the COG, each shackle weight at its lifting
    /// point, and each bottom sling's force at its cargo end.
    /// </summary>
    private static List<AppliedForceKn> BuildCargoLevelForces(SlingForceInput input, IReadOnlyList<SlingForceResult> bottomSlings)
    {
        var forces = new List<AppliedForceKn>(1 + input.ShackleLoads.Count + bottomSlings.Count)
        {
            new(
                positionMm: input.CargoCogMm,
                forceKn: new Vector3d(0.0, 0.0, -input.CargoWeightKn),
                description: "Cargo weight")
        };

        foreach (ShackleLoad shackle in input.ShackleLoads)
        {
            forces.Add(new AppliedForceKn(
                positionMm: input.LiftingPointsMm[shackle.LiftingPointIndex],
                forceKn: new Vector3d(0.0, 0.0, -shackle.WeightKn),
                description: $"Cargo shackle {shackle.LiftingPointIndex + 1}"));
        }

        foreach (SlingForceResult sling in bottomSlings)
        {
            // After the reversal in TryBuildBottomSlings, SlingLine.From is the cargo end of the
            // sling.
            forces.Add(new AppliedForceKn(
                positionMm: sling.SlingLine.From,
                forceKn: sling.ForceOnCargoKn,
                description: $"Sling {sling.Index}"));
        }

        return forces;
    }

    /// <summary>
    /// Collects every force on one spreader. Bottom slings act at their spreader end (To) with
    /// their force reversed, by action and reaction. Top slings act at their spreader end (From)
    /// with the same force vector.
    /// </summary>
    private static List<AppliedForceKn> BuildSpreaderLevelForces(
        SpreaderInput spreader,
        IReadOnlyList<SlingForceResult> bottomSlings,
        IReadOnlyList<SlingForceResult> topSlings)
    {
        var forces = new List<AppliedForceKn>(1 + bottomSlings.Count + topSlings.Count)
        {
            new(
                positionMm: spreader.SpreaderCenterMm,
                forceKn: new Vector3d(0.0, 0.0, -spreader.SpreaderWeightKn),
                description: "Spreader weight")
        };

        foreach (SlingForceResult sling in bottomSlings)
        {
            forces.Add(new AppliedForceKn(
                positionMm: sling.SlingLine.To,
                forceKn: -sling.ForceOnCargoKn,
                description: $"Sling {sling.Index} (spreader side)"));
        }

        foreach (SlingForceResult sling in topSlings)
        {
            forces.Add(new AppliedForceKn(
                positionMm: sling.SlingLine.From,
                forceKn: sling.ForceOnCargoKn,
                description: $"Sling {sling.Index}"));
        }

        return forces;
    }

    private static void AddShackleLoads(IReadOnlyList<ShackleLoad> shackleLoads, double[] verticalReactionsKn)
    {
        foreach (ShackleLoad load in shackleLoads)
        {
            // The lifting-point indices have already been range-checked by ValidateInput.
            verticalReactionsKn[load.LiftingPointIndex] += load.WeightKn;
        }
    }

    private static string BuildSlingTensionError(string label, SlingTensionCalculationError tensionError)
    {
        // Any error value not listed here falls through to a generic message.
        return tensionError switch
        {
            SlingTensionCalculationError.InvalidDirection => $"{label} has invalid or zero length.",
            SlingTensionCalculationError.NotUpward => $"{label} is horizontal, downward, or too close to horizontal.",
            SlingTensionCalculationError.InvalidVerticalReaction => $"{label} has an invalid vertical reaction.",
            _ => $"{label} cannot be calculated."
        };
    }

    private static string BuildDistributionWarningMessage(FourPointBilinearLoadDistributionError distributionError)
    {
        // Every distribution error other than CogOutsideRectangle is reported as a non-rectangular
        // point layout.
        return distributionError == FourPointBilinearLoadDistributionError.CogOutsideRectangle
            ? "Unable to calculate sling forces: the combined rig-system COG must lie inside the lifting-point rectangle in plan."
            : "Unable to calculate sling forces: the four lifting points must form a rectangle in plan.";
    }

    private static string BuildBeamEquilibriumWarningMessage(TwoSupportBeamEquilibriumError beamError)
    {
        // A negative support reaction is rejected, because a top sling cannot push on the
        // spreader.
        return beamError switch
        {
            TwoSupportBeamEquilibriumError.InvalidBeamLength => "Unable to calculate spreader forces: the spreader's support points must be distinct.",
            TwoSupportBeamEquilibriumError.NegativeReaction => "Unable to calculate spreader forces: the spreader geometry produces a negative reaction at one support (a sling cannot push).",
            _ => "Unable to calculate spreader forces: invalid spreader load."
        };
    }

    private static string ValidateInput(SlingForceInput input)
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

        if (input.LiftingPointsMm.Count != 4)
        {
            return "TwoSpreaders calculation requires exactly four cargo lifting points and eight sling lines.";
        }

        if (input.LiftingPointsMm.Any(point => !point.IsValid))
        {
            return "Each lifting point must be valid.";
        }

        // Shackle loads may be zero but not negative or non-finite. Their index must address one
        // of the four lifting points.
        if (input.ShackleLoads.Any(load =>
                load.LiftingPointIndex < 0
                || load.LiftingPointIndex >= input.LiftingPointsMm.Count
                || !MathUtils.IsFinite(load.WeightKn)
                || load.WeightKn < 0.0))
        {
            return "Shackle loads must reference valid lifting-point indices and have non-negative finite weights.";
        }

        // Sling-load indices are zero-based top-sling positions as numbered in
        // GroupTopReactionsByHook, limited to 0 through 3.
        if (input.SlingLoads.Any(load =>
                load.SlingIndex is < 0 or > 3
                || !MathUtils.IsFinite(load.WeightKn)
                || load.WeightKn < 0.0))
        {
            return "Sling loads for a two-spreader rig must reference sling index 0–3 with a non-negative finite weight.";
        }

        if (input.Spreaders.Count != 2)
        {
            return "TwoSpreaders calculation requires exactly two spreaders.";
        }

        for (int spreaderIndex = 0; spreaderIndex < 2; spreaderIndex++)
        {
            SpreaderInput spreader = input.Spreaders[spreaderIndex];

            if (spreader.Role != SpreaderRole.Lower)
            {
                return $"Spreader {spreaderIndex + 1} must have Role = Lower.";
            }

            if (!MathUtils.IsFinite(spreader.SpreaderWeightKn) || spreader.SpreaderWeightKn < 0.0)
            {
                return $"Spreader {spreaderIndex + 1} weight must be a non-negative finite value.";
            }

            if (!spreader.SpreaderCenterMm.IsValid || !spreader.BottomNearMm.IsValid || !spreader.BottomFarMm.IsValid)
            {
                return $"Spreader {spreaderIndex + 1} points must be valid.";
            }

            // At least one line per side is needed so that the per-sling division and the Lines[0]
            // lookups in Calculate have something to use.
            if (spreader.TopNearLines.Count == 0 || spreader.TopFarLines.Count == 0)
            {
                return $"Each side of spreader {spreaderIndex + 1} requires at least one top sling.";
            }

            // Only negative hook indices are rejected here. Top slings that share a hook index are
            // summed together when grouping by hook.
            if (spreader.TopNearHookIndex < 0 || spreader.TopFarHookIndex < 0)
            {
                return $"Each top sling of spreader {spreaderIndex + 1} must reference a valid hook index.";
            }
        }

        return null;
    }

    /// <summary>
    /// Used for geometry and beam-solver failures. The message goes in Warning, with no Residual
    /// and no slings.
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
    /// Used for validation and sling-tension failures. The message goes in Error, with an empty
    /// residual and no slings.
    /// </summary>
    private static SlingForceCalculationResult Infeasible(string error)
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
