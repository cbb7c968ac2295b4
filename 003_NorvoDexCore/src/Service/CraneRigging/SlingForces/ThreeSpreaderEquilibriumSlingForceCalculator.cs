/*
 * Computes the sling tensions, hook reactions and equilibrium checks for a rig with four cargo
 * lifting points, two lower spreaders and one top spreader. Calculate validates the input, then
 * builds one array of vertical reactions at the lifting points, and that array is shared and
 * updated in place as it moves through the steps. Sling results are numbered by one running index
 * carried through every builder, so the output order follows the numbering. Bad input or a failed
 * sling-tension calculation returns an Error through Infeasible. A failed load distribution or
 * beam solve returns a Warning through UnableToCalculate.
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

// Analytic equilibrium for the four-lifting-point / two-lower-spreader / one-top-spreader rig.
//
// Force flow:
//   cargo lifting points → four bottom slings → two lower spreaders → lower-spreader top slings
//   → one top spreader → top-spreader top slings → hooks.
//
// Solving order:
//   1. Distribute cargo weight onto the four cargo lifting points (plan rectangle assumption).
//   2. Add shackle loads to the lifting-point reactions.
//   3. Resolve each bottom sling from its vertical reaction.
//   4. For each lower spreader, solve a two-support beam: the bottom sling loads and the spreader
//      self-weight are carried by the near and far top sling attachments, shared equally per side.
//   5. Feed the summed lower-spreader top reactions into the top spreader and solve it the same way.
//   6. Check equilibrium independently for cargo, lower spreader 1, lower spreader 2, upper spreader via
//      RigidBodyEquilibriumChecker.
public sealed class ThreeSpreaderEquilibriumSlingForceCalculator : ISlingForceCalculator
{
    /// <summary>
    /// These labels name the four equilibrium checks. The same text shows up in each check result,
    /// so it tells which body failed.
    /// </summary>
    private const string CargoLevel = "cargo to lower-spreader layer";
    private const string NearLowerLevel = "near lower spreader layer";
    private const string FarLowerLevel = "far lower spreader layer";
    private const string TopSpreaderLevel = "top spreader layer";

    public SlingForceCalculationResult Calculate(SlingForceInput input)
    {
        var validationError = ValidateInput(input);
        if (validationError is not null)
            return Infeasible(validationError);

        // The distributor fills one reaction per lifting point, in the same order as
        // LiftingPointsMm. Later steps index this array by position, so that order has to hold.
        if (!FourPointBilinearLoadDistributor.TryCalculateVerticalReactions(
                input.LiftingPointsMm,
                input.CargoWeightKn,
                input.CargoCogMm,
                out var cargoVerticalReactionsKn,
                out var distributionError))
        {
            return UnableToCalculate(BuildDistributionWarningMessage(distributionError));
        }

        // Shackle weights are added to the array in place before the bottom slings are built. Both
        // the sling tensions and the lower-spreader beam loads therefore include them.
        AddShackleLoads(input.ShackleLoads, cargoVerticalReactionsKn);

        if (!TryBuildBottomSlings(input, cargoVerticalReactionsKn, out var bottomSlings, out var bottomBuildError))
            return Infeasible(bottomBuildError);

        var topSlings = new List<SlingForceResult>(4);
        var lowerChecks = new List<EquilibriumCheckResult>(4);
        var resultantTopSlingLoads = new double[2];
        // Bottom slings take Index 1 to 4, so top slings start at 5. The counter is passed by ref
        // into each builder, which numbers lower spreader 1's top slings, then lower spreader 2's,
        // then the top spreader's.
        var nextTopIndex = 5;

        for (var spreaderIndex = 0; spreaderIndex < 2; spreaderIndex++)
        {
            var spreader = input.Spreaders[spreaderIndex];
            // Lower spreader 0 carries lifting points 0 and 1 as its near and far loads, and
            // spreader 1 carries points 2 and 3. This pairing depends on how the input orders its
            // lifting points and sling lines.
            var firstSlingIndex = spreaderIndex * 2;
            var bottomReactionNearKn = cargoVerticalReactionsKn[firstSlingIndex];
            var bottomReactionFarKn = cargoVerticalReactionsKn[firstSlingIndex + 1];
            if (!TrySolveSpreaderBeam(
                    spreader,
                    bottomReactionNearKn,
                    bottomReactionFarKn,
                    out var topNearReactionKn,
                    out var topFarReactionKn,
                    out var beamError))
            {
                return UnableToCalculate(BuildBeamEquilibriumWarningMessage(beamError));
            }

            // The two support reactions together make this spreader's single point load on the top
            // spreader. For example, 30 kN near plus 28 kN far gives 58 kN, which is applied at
            // the top spreader's near end for spreader 0 or its far end for spreader 1.
            resultantTopSlingLoads[spreaderIndex] = topNearReactionKn + topFarReactionKn;

            if (!TryBuildSpreaderTopSlings(
                    spreader,
                    topNearReactionKn,
                    topFarReactionKn,
                    ref nextTopIndex,
                    out var spreaderTopSlings,
                    out var spreaderTopError))
            {
                return Infeasible(spreaderTopError);
            }

            topSlings.AddRange(spreaderTopSlings);

            var levelName = spreaderIndex == 0 ? NearLowerLevel : FarLowerLevel;
            // Picks the two bottom slings that hang from this spreader, using the same offset as
            // the reactions above.
            var connectedBottomSlings = bottomSlings.Skip(firstSlingIndex).Take(2).ToList();
            // Moments for this check are taken about the spreader centre.
            lowerChecks.Add(RigidBodyEquilibriumChecker.Check(
                levelName,
                spreader.SpreaderCenterMm,
                BuildSpreaderLevelForces(spreader, connectedBottomSlings, spreaderTopSlings)));
        }

        var upperSpreader = input.Spreaders[2];
        // Only the resultant loads are placed at the top spreader's own BottomNear and BottomFar
        // points. Where the lower-spreader top slings actually attach does not move these loads.
        if (!TrySolveSpreaderBeam(
                upperSpreader,
                resultantTopSlingLoads[0],
                resultantTopSlingLoads[1],
                out var upperTopNearReactionKn,
                out var upperTopFarReactionKn,
                out var upperBeamError))
        {
            return UnableToCalculate(BuildBeamEquilibriumWarningMessage(upperBeamError));
        }

        if (!TryBuildSpreaderTopSlings(
                upperSpreader,
                upperTopNearReactionKn,
                upperTopFarReactionKn,
                ref nextTopIndex,
                out var upperSpreaderTopSlings,
                out var upperTopError))
        {
            return Infeasible(upperTopError);
        }

        // All lower-spreader top slings act as the hanging slings of the top spreader.
        // BuildSpreaderLevelForces reverses their force and applies it at their To ends.
        var upperSpreaderCheck = RigidBodyEquilibriumChecker.Check(
            TopSpreaderLevel,
            upperSpreader.SpreaderCenterMm,
            BuildSpreaderLevelForces(upperSpreader, topSlings, upperSpreaderTopSlings));
        lowerChecks.Add(upperSpreaderCheck);

        // Concatenation order is bottom, lower-spreader top, then top-spreader top. This matches
        // the running Index numbering.
        var allSlings = new List<SlingForceResult>(bottomSlings.Count + topSlings.Count + upperSpreaderTopSlings.Count);
        allSlings.AddRange(bottomSlings);
        allSlings.AddRange(topSlings);
        allSlings.AddRange(upperSpreaderTopSlings);

        var cargoCheck = RigidBodyEquilibriumChecker.Check(
            CargoLevel,
            input.CargoCogMm,
            BuildCargoLevelForces(input, bottomSlings));

        // Checks are ordered cargo, near lower, far lower, then top spreader. The reported Warning
        // comes from the first unbalanced check in this order.
        var checks = new List<EquilibriumCheckResult>(4) { cargoCheck };
        checks.AddRange(lowerChecks);
        var allBalanced = checks.All(c => c.IsBalanced);
        var firstFailedLevel = checks.FirstOrDefault(c => !c.IsBalanced).Warning;

        return new SlingForceCalculationResult
        {
            IsFeasible = true,
            IsBalanced = allBalanced,
            Warning = firstFailedLevel,
            Slings = allSlings,
            HookReactions = GroupHookReactions(input, upperSpreaderTopSlings),
            Residual = cargoCheck.Residual,
            EquilibriumChecks = checks
        };
    }

    /// <summary>
    /// Every position is projected onto the unit axis from BottomNear to BottomFar, which turns the
    /// 3D spreader into a 1D beam with BottomNear at 0. For example, BottomNear (0,0,0), BottomFar
    /// (4000,0,0) and centre (2000,0,500) give a length of 4000 and a self-weight position of 2000.
    /// Each support sits at the From point of the first top line on its side, and any other lines
    /// on that side do not move it.
    /// </summary>
    private static bool TrySolveSpreaderBeam(
        SpreaderInput spreader,
        double loadNearKn,
        double loadFarKn,
        out double reactionNearKn,
        out double reactionFarKn,
        out TwoSupportBeamEquilibriumError error)
    {
        // The outputs are zeroed first, so they already hold a defined value on the early
        // length-failure return.
        reactionNearKn = 0;
        reactionFarKn = 0;

        var beamVector = spreader.BottomFarMm - spreader.BottomNearMm;
        var beamLength = beamVector.Length;
        // The negated comparison rejects NaN lengths as well as zero-length or near-zero-length
        // beams.
        if (!(beamLength > 1e-6))
        {
            error = TwoSupportBeamEquilibriumError.InvalidBeamLength;
            return false;
        }

        var axis = beamVector / beamLength;
        const double BottomNearDistance = 0.0;
        var bottomFarDistance = beamLength;
        var spreaderWeightDistance = (spreader.SpreaderCenterMm - spreader.BottomNearMm) * axis;
        var topNearDistance = (spreader.TopNearLines[0].From - spreader.BottomNearMm) * axis;
        var topFarDistance = (spreader.TopFarLines[0].From - spreader.BottomNearMm) * axis;

        return TwoSupportBeamEquilibriumSolver.TryCalculateSupportReactions(
            topNearDistance,
            topFarDistance,
            [
                (BottomNearDistance, loadNearKn),
                (bottomFarDistance, loadFarKn),
                (spreaderWeightDistance, spreader.SpreaderWeightKn)
            ],
            out reactionNearKn,
            out reactionFarKn,
            out error);
    }

    /// <summary>
    /// Builds the four bottom slings from the lifting-point reactions, in hook order, and stops at
    /// the first sling whose tension cannot be resolved.
    /// </summary>
    private static bool TryBuildBottomSlings(
        SlingForceInput input,
        IReadOnlyList<double> verticalReactionsKn,
        out List<SlingForceResult> slings,
        out string? error)
    {
        slings = new List<SlingForceResult>(4);
        error = null;

        for (var hookIndex = 0; hookIndex < 4; hookIndex++)
        {
            var sourceLine = input.SlingLines[hookIndex];
            // The input line is reversed so that From is the end acting on the cargo and To is the
            // end on the spreader. BuildCargoLevelForces uses From and BuildSpreaderLevelForces
            // uses To.
            var slingLine = new Line(sourceLine.To, sourceLine.From);
            // A negative reaction is clamped to 0, so that sling carries no tension instead of a
            // compressive force.
            var verticalReactionKn = Math.Max(0, verticalReactionsKn[hookIndex]);

            if (!SlingTensionCalculator.TryCalculateFromVerticalReaction(verticalReactionKn, slingLine.To - slingLine.From, out var calculation, out var tensionError))
            {
                error = BuildSlingTensionError($"Bottom sling {hookIndex + 1}", tensionError);
                return false;
            }

            // A HookIndex of -1 marks a sling that does not end on a hook. GroupHookReactions only
            // groups top-spreader slings.
            slings.Add(new SlingForceResult
            {
                Index = hookIndex + 1,
                HookIndex = -1,
                SlingLine = slingLine,
                UnitDirection = calculation.UnitDirection,
                VerticalReactionKn = verticalReactionKn,
                TensionKn = calculation.TensionKn
            });
        }

        return true;
    }

    /// <summary>
    /// Each side's support reaction is split equally across that side's lines, with near lines
    /// numbered before far lines. For example, a 60 kN near reaction over two lines gives 30 kN
    /// vertical on each line. ValidateInput requires at least one line per side, so the divisions
    /// never divide by zero.
    /// </summary>
    private static bool TryBuildSpreaderTopSlings(
        SpreaderInput spreader,
        double topNearReactionKn,
        double topFarReactionKn,
        ref int nextIndex,
        out List<SlingForceResult> slings,
        out string? error)
    {
        slings = new List<SlingForceResult>(spreader.TopNearLines.Count + spreader.TopFarLines.Count);
        error = null;

        var nearReactionEach = topNearReactionKn / spreader.TopNearLines.Count;
        foreach (var line in spreader.TopNearLines)
        {
            if (!TryBuildTopSling(nextIndex++, spreader.TopNearHookIndex, line, nearReactionEach, "Top-near sling", out var sling, out error))
                return false;
            slings.Add(sling!);
        }

        var farReactionEach = topFarReactionKn / spreader.TopFarLines.Count;
        foreach (var line in spreader.TopFarLines)
        {
            if (!TryBuildTopSling(nextIndex++, spreader.TopFarHookIndex, line, farReactionEach, "Top-far sling", out var sling, out error))
                return false;
            slings.Add(sling!);
        }

        return true;
    }

    /// <summary>
    /// Unlike the bottom slings, the top line is used as given, so its direction runs from From to
    /// To. The reaction is not clamped here.
    /// </summary>
    private static bool TryBuildTopSling(
        int index,
        int hookIndex,
        Line line,
        double reactionKn,
        string label,
        out SlingForceResult? sling,
        out string? error)
    {
        sling = null;
        error = null;
        if (!SlingTensionCalculator.TryCalculateFromVerticalReaction(reactionKn, line.To - line.From, out var calculation, out var tensionError))
        {
            error = BuildSlingTensionError(label, tensionError);
            return false;
        }

        sling = new SlingForceResult
        {
            Index = index,
            HookIndex = hookIndex,
            SlingLine = line,
            UnitDirection = calculation.UnitDirection,
            VerticalReactionKn = reactionKn,
            TensionKn = calculation.TensionKn
        };
        return true;
    }

    /// <summary>
    /// The map from sling index to hook index counts the top lines of all spreaders from zero, in
    /// spreader order and near before far. SlingLoads indices refer to that numbering. A sling load
    /// outside the map is dropped, and its weight is only added if its hook also appears among
    /// hookSlings.
    /// </summary>
    private static List<HookReactionResult> GroupHookReactions(SlingForceInput input, IReadOnlyList<SlingForceResult> hookSlings)
    {
        var slingIndexToHookIndex = new Dictionary<int, int>();
        var slingIndex = 0;
        foreach (var spreader in input.Spreaders)
        {
            foreach (var _ in spreader.TopNearLines)
                slingIndexToHookIndex[slingIndex++] = spreader.TopNearHookIndex;
            foreach (var _ in spreader.TopFarLines)
                slingIndexToHookIndex[slingIndex++] = spreader.TopFarHookIndex;
        }

        var slingWeightsByHook = input.SlingLoads
            .Where(load => slingIndexToHookIndex.ContainsKey(load.SlingIndex))
            .GroupBy(load => slingIndexToHookIndex[load.SlingIndex])
            .ToDictionary(group => group.Key, group => group.Sum(load => load.WeightKn));

        return hookSlings
            .GroupBy(sling => sling.HookIndex)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                // A hook with no sling loads leaves hookWeightKn at 0, so the reaction is just the
                // summed sling forces.
                slingWeightsByHook.TryGetValue(group.Key, out var hookWeightKn);
                // Sling self-weight is added as an upward Z component on top of the summed
                // ForceOnCargoKn vectors of the slings meeting at the hook.
                var reaction = group.Aggregate(Vector3d.Zero, (sum, sling) => sum + sling.ForceOnCargoKn) +
                              new Vector3d(0, 0, hookWeightKn);
                return new HookReactionResult
                {
                    HookIndex = group.Key,
                    ReactionKn = reaction
                };
            })
            .ToList();
    }

    /// <summary>
    /// The cargo free body carries its weight at the COG, each shackle weight downward at its
    /// lifting point, and each bottom sling force at the sling's cargo end (From).
    /// </summary>
    private static List<AppliedForceKn> BuildCargoLevelForces(SlingForceInput input, IReadOnlyList<SlingForceResult> bottomSlings)
    {
        var forces = new List<AppliedForceKn>(1 + input.ShackleLoads.Count + bottomSlings.Count)
        {
            new(input.CargoCogMm, new Vector3d(0, 0, -input.CargoWeightKn), "Cargo weight")
        };

        foreach (var load in input.ShackleLoads)
        {
            forces.Add(new AppliedForceKn(
                input.LiftingPointsMm[load.LiftingPointIndex],
                new Vector3d(0, 0, -load.WeightKn),
                $"Cargo shackle {load.LiftingPointIndex + 1}"));
        }

        foreach (var sling in bottomSlings)
            forces.Add(new AppliedForceKn(sling.SlingLine.From, sling.ForceOnCargoKn, $"Sling {sling.Index}"));

        return forces;
    }

    /// <summary>
    /// The spreader free body carries its weight at the centre. Hanging slings act at their To end
    /// with a reversed force, which is the reaction on the spreader. Top slings act at their From
    /// end with their force as given.
    /// </summary>
    private static List<AppliedForceKn> BuildSpreaderLevelForces(
        SpreaderInput spreader,
        IReadOnlyList<SlingForceResult> bottomSlings,
        IReadOnlyList<SlingForceResult> topSlings)
    {
        var forces = new List<AppliedForceKn>(1 + bottomSlings.Count + topSlings.Count)
        {
            new(spreader.SpreaderCenterMm, new Vector3d(0, 0, -spreader.SpreaderWeightKn), "Spreader weight")
        };

        foreach (var sling in bottomSlings)
            forces.Add(new AppliedForceKn(sling.SlingLine.To, -sling.ForceOnCargoKn, $"Sling {sling.Index} (spreader side)"));

        foreach (var sling in topSlings)
            forces.Add(new AppliedForceKn(sling.SlingLine.From, sling.ForceOnCargoKn, $"Sling {sling.Index}"));

        return forces;
    }

    /// <summary>
    /// Several loads on the same lifting point add up. ValidateInput has already range-checked
    /// every index.
    /// </summary>
    private static void AddShackleLoads(IReadOnlyList<ShackleLoad> shackleLoads, double[] verticalReactionsKn)
    {
        foreach (var load in shackleLoads)
            verticalReactionsKn[load.LiftingPointIndex] += load.WeightKn;
    }

    /// <summary>
    /// Any error value not listed here falls back to the generic message.
    /// </summary>
    private static string BuildSlingTensionError(string label, SlingTensionCalculationError tensionError)
    {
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
        // Every distributor error except a COG outside the rectangle is reported as a
        // non-rectangular layout.
        return distributionError == FourPointBilinearLoadDistributionError.CogOutsideRectangle
            ? "Unable to calculate sling forces: the combined rig-system COG must lie inside the lifting-point rectangle in plan."
            : "Unable to calculate sling forces: the four lifting points must form a rectangle in plan.";
    }

    private static string BuildBeamEquilibriumWarningMessage(TwoSupportBeamEquilibriumError beamError)
    {
        return beamError switch
        {
            TwoSupportBeamEquilibriumError.InvalidBeamLength => "Unable to calculate spreader forces: the spreader's support points must be distinct.",
            TwoSupportBeamEquilibriumError.NegativeReaction => "Unable to calculate spreader forces: the spreader geometry produces a negative reaction at one support (a sling cannot push).",
            _ => "Unable to calculate spreader forces: invalid spreader load."
        };
    }

    /// <summary>
    /// Checks run in order and the first failure is returned; null means the input passed every
    /// check. The lower spreaders' hook indices are not checked, because they only feed the
    /// sling-load map in GroupHookReactions.
    /// </summary>
    private static string? ValidateInput(SlingForceInput input)
    {
        if (input is null)
            return "Sling force input is required.";

        if (!MathUtils.IsFinite(input.CargoWeightKn) || input.CargoWeightKn <= 0)
            return "Cargo weight must be a positive finite value.";

        if (!input.CargoCogMm.IsValid)
            return "Cargo COG is invalid.";

        if (input.LiftingPointsMm.Count != 4)
            return "ThreeSpreaders calculation requires exactly four cargo lifting points.";

        if (input.LiftingPointsMm.Any(point => !point.IsValid))
            return "Each lifting point must be valid.";

        if (input.SlingLines.Count != 4)
            return "ThreeSpreaders calculation requires exactly four bottom sling lines.";

        if (input.ShackleLoads.Any(load => load.LiftingPointIndex < 0 || load.LiftingPointIndex >= input.LiftingPointsMm.Count || !MathUtils.IsFinite(load.WeightKn) || load.WeightKn < 0))
            return "Shackle loads must reference valid lifting-point indices and have non-negative finite weights.";

        // Indices 0 to 7 cover the top-line numbering used in GroupHookReactions. For example, two
        // lines per side on the two lower spreaders give eight top lines.
        if (input.SlingLoads.Any(load => load.SlingIndex < 0 || load.SlingIndex > 7 || !MathUtils.IsFinite(load.WeightKn) || load.WeightKn < 0))
            return "Sling loads for a three-spreader rig must reference sling index 0–7 with a non-negative finite weight.";

        if (input.Spreaders.Count != 3)
            return "ThreeSpreaders calculation requires exactly three spreaders.";

        for (var i = 0; i < 2; i++)
        {
            var spreader = input.Spreaders[i];
            if (spreader.Role != SpreaderRole.Lower)
                return $"Spreader {i + 1} must have Role = Lower.";
            if (!MathUtils.IsFinite(spreader.SpreaderWeightKn) || spreader.SpreaderWeightKn < 0)
                return $"Spreader {i + 1} weight must be a non-negative finite value.";
            if (!spreader.SpreaderCenterMm.IsValid || !spreader.BottomNearMm.IsValid || !spreader.BottomFarMm.IsValid)
                return $"Spreader {i + 1} points must be valid.";
            if (spreader.TopNearLines.Count == 0 || spreader.TopFarLines.Count == 0)
                return $"Each side of spreader {i + 1} requires at least one top sling.";
        }

        var topSpreader = input.Spreaders[2];
        if (topSpreader.Role != SpreaderRole.Top)
            return "Spreader 3 must have Role = Top.";
        if (!MathUtils.IsFinite(topSpreader.SpreaderWeightKn) || topSpreader.SpreaderWeightKn < 0)
            return "Top spreader weight must be a non-negative finite value.";
        if (!topSpreader.SpreaderCenterMm.IsValid || !topSpreader.BottomNearMm.IsValid || !topSpreader.BottomFarMm.IsValid)
            return "Top spreader points must be valid.";
        if (topSpreader.TopNearLines.Count == 0 || topSpreader.TopFarLines.Count == 0)
            return "Each side of the top spreader requires at least one top sling.";
        if (topSpreader.TopNearHookIndex < 0 || topSpreader.TopFarHookIndex < 0)
            return "Each top sling of the top spreader must reference a valid hook index.";

        return null;
    }

    /// <summary>
    /// Used for geometry that cannot be solved, as opposed to bad input. It sets Warning and leaves
    /// Residual at its default.
    /// </summary>
    private static SlingForceCalculationResult UnableToCalculate(string warning) => new()
    {
        IsFeasible = false,
        IsBalanced = false,
        Warning = warning
    };

    /// <summary>
    /// Used for bad input and failed sling tensions. It sets Error and supplies an empty residual.
    /// </summary>
    private static SlingForceCalculationResult Infeasible(string error) => new()
    {
        IsFeasible = false,
        IsBalanced = false,
        Error = error,
        Residual = new EquilibriumResidual()
    };
}
