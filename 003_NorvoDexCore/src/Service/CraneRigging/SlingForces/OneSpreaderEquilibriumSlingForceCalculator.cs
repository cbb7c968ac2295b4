/*
 * Computes sling tensions for a rig in which four bottom slings run from the cargo up to one
 * spreader beam, and top slings run from each end of that beam to hooks. Calculate validates the
 * input and splits the cargo weight into four vertical reactions, taken at the lifting points or
 * at points derived from two belly sling paths. It turns each reaction into a bottom sling
 * tension. It then balances the spreader as a two-support beam, and the top slings at each end
 * share that end's reaction. The reactions array sets the order of everything else: entries 0 and
 * 1 load the near end of the beam, entries 2 and 3 the far end, and shackle loads are added into
 * it before any later step reads it. The method ends with rigid-body equilibrium checks on the
 * cargo and on the spreader, and it groups the top sling forces by hook.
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

namespace NorvoDex.Core.Service.CraneRigging.SlingForces
{
    public sealed class OneSpreaderEquilibriumSlingForceCalculator : ISlingForceCalculator
    {
        /// <summary>
        /// Names of the two free bodies checked at the end of Calculate; they are passed to
        /// RigidBodyEquilibriumChecker as labels.
        /// </summary>
        private const string CargoToSpreaderBottomLevel = "cargo to spreader-bottom layer";
        private const string SpreaderLevel = "spreader layer";

        /// <summary>
        /// Input and sling-direction problems return Infeasible, which sets Error. Geometry that
        /// cannot be distributed or balanced returns UnableToCalculate, which sets Warning. A
        /// feasible result can still be unbalanced, and in that case it carries the warning from
        /// the failed check.
        /// </summary>
        public SlingForceCalculationResult Calculate(SlingForceInput input)
        {
            string? error = ValidateInput(input);
            if (error != null)
                return Infeasible(error);

            // Indexing is safe here because ValidateInput has already required exactly one
            // spreader.
            var spreader = input.Spreaders[0];
            var slingLines = BuildBottomSlingLines(input);

            // Without belly paths, the reactions sit at the four lifting points. With belly paths,
            // they sit at points built from the free legs, so slingLines must be built before this
            // call.
            if (!FourPointBilinearLoadDistributor.TryCalculateVerticalReactions(input.BellySlingPaths.Count == 0 ? input.LiftingPointsMm : BuildBellyReactionPoints(slingLines, input.CargoBoundingBoxMm), input.CargoWeightKn, input.CargoCogMm, out var verticalReactionsKn, out var distributionError))
                return UnableToCalculate(BuildDistributionWarningMessage(distributionError));

            // This mutates the reactions array in place, before the bottom slings and the near and
            // far sums read it, so shackle weight flows through the bottom slings into the
            // spreader. Belly rigs skip it, and BuildCargoLevelForces skips the shackle forces in
            // the same case.
            if (input.BellySlingPaths.Count == 0)
                AddShackleLoads(input.ShackleLoads, verticalReactionsKn);

            if (!TryBuildBottomSlings(slingLines, verticalReactionsKn, out var bottomSlings, out error))
                return Infeasible(error);

            // Reactions 0 and 1 act at the near bottom attach point and 2 and 3 at the far one.
            // For example, reactions 20, 25, 15 and 10 give nearBottomKn 45 and farBottomKn 25.
            // The unclamped values are used here, unlike the clamped values stored on each bottom
            // sling.
            double nearBottomKn = verticalReactionsKn[0] + verticalReactionsKn[1];
            double farBottomKn = verticalReactionsKn[2] + verticalReactionsKn[3];

            var beamAxis = spreader.BottomFarMm - spreader.BottomNearMm;
            double beamLength = beamAxis.Length;
            // Written as a negated comparison so that a NaN length is rejected as well as a zero
            // one.
            if (!(beamLength > 1e-6))
                return UnableToCalculate("Unable to calculate spreader forces: bottom attach points must be distinct.");

            // Every position below is a signed distance along the near-to-far axis, measured from
            // BottomNearMm. For example, with BottomNear at (0,0,0), BottomFar at (8000,0,0) and
            // the spreader centre at (4000,0,500), farPosition is 8000 and spreaderPosition is
            // 4000; the height offset drops out.
            var beamUnit = beamAxis / beamLength;
            double nearPosition = 0.0;
            double farPosition = beamLength;
            double spreaderPosition = (spreader.SpreaderCenterMm - spreader.BottomNearMm) * beamUnit;
            // Only the first top line on each side is used to place the support, taken at its From
            // end, which is where it meets the spreader.
            double nearTopPosition = (spreader.TopNearLines[0].From - spreader.BottomNearMm) * beamUnit;
            double farTopPosition = (spreader.TopFarLines[0].From - spreader.BottomNearMm) * beamUnit;

            // The supports sit at the top-sling positions, and the loads are the two bottom-end
            // sums plus the spreader self-weight at its projected centre.
            if (!TwoSupportBeamEquilibriumSolver.TryCalculateSupportReactions(nearTopPosition, farTopPosition, new[]
                {
                    (nearPosition, nearBottomKn),
                    (farPosition, farBottomKn),
                    (spreaderPosition, spreader.SpreaderWeightKn)
                }, out double reactionNearKn, out double reactionFarKn, out var beamError))
            {
                return UnableToCalculate(BuildBeamEquilibriumWarningMessage(beamError));
            }

            // The top slings are built only after the beam reactions are known, because each one
            // carries a share of its end's reaction.
            if (!TryBuildTopSlings(input, spreader, reactionNearKn, reactionFarKn, out var topSlings, out error))
                return Infeasible(error);

            var allSlings = new List<SlingForceResult>(bottomSlings.Count + topSlings.Count);
            allSlings.AddRange(bottomSlings);
            allSlings.AddRange(topSlings);

            var cargoCheck = RigidBodyEquilibriumChecker.Check(
                CargoToSpreaderBottomLevel,
                input.CargoCogMm,
                BuildCargoLevelForces(input, bottomSlings));
            var spreaderCheck = RigidBodyEquilibriumChecker.Check(
                SpreaderLevel,
                spreader.SpreaderCenterMm,
                BuildSpreaderLevelForces(spreader, bottomSlings, topSlings));

            bool isBalanced = cargoCheck.IsBalanced && spreaderCheck.IsBalanced;
            // When both checks fail, only the cargo check's warning is reported.
            string? warning = !cargoCheck.IsBalanced ? cargoCheck.Warning : !spreaderCheck.IsBalanced ? spreaderCheck.Warning : null;

            // Residual comes from the cargo check only; the spreader residual is available through
            // EquilibriumChecks.
            return new SlingForceCalculationResult
            {
                IsFeasible = true,
                IsBalanced = isBalanced,
                Warning = warning,
                Slings = allSlings,
                HookReactions = GroupTopReactionsByHook(input, spreader, topSlings),
                Residual = cargoCheck.Residual,
                EquilibriumChecks = new[] { cargoCheck, spreaderCheck }
            };
        }

        /// <summary>
        /// Returns lines whose From is the cargo-side end and whose To is the spreader-side end.
        /// Calculate and the force builders rely on this orientation.
        /// </summary>
        private static IReadOnlyList<Line> BuildBottomSlingLines(SlingForceInput input)
        {
            if (input.BellySlingPaths.Count != 0)
                return input.BellySlingPaths.SelectMany(BuildBellyFreeLegsOrderedByY).ToArray();

            // Each input line is reversed so that From becomes the cargo end, where the
            // cargo-level force is applied, and To the spreader end.
            return input.SlingLines
                .Select(line => new Line(line.To, line.From))
                .ToArray();
        }

        /// <summary>
        /// The two legs of one belly path share a single X: the mean of their cargo-side X values.
        /// Their Y is pushed out to the cargo bounding-box edges. Because the legs are sorted by Y,
        /// leg 0 takes Min.Y and leg 1 takes Max.Y, which gives a plan rectangle for the
        /// distributor.
        /// </summary>
        private static IReadOnlyList<Point3d> BuildBellyReactionPoints(IReadOnlyList<Line> slingLines, BoundingBox cargoBoundingBoxMm)
        {
            double xMin = (slingLines[0].From.X + slingLines[1].From.X) / 2.0;
            double xMax = (slingLines[2].From.X + slingLines[3].From.X) / 2.0;
            return new[]
            {
                new Point3d(xMin, cargoBoundingBoxMm.Min.Y, slingLines[0].From.Z),
                new Point3d(xMin, cargoBoundingBoxMm.Max.Y, slingLines[1].From.Z),
                new Point3d(xMax, cargoBoundingBoxMm.Min.Y, slingLines[2].From.Z),
                new Point3d(xMax, cargoBoundingBoxMm.Max.Y, slingLines[3].From.Z)
            };
        }

        /// <summary>
        /// Pairs sling i with reaction i, so both lists must share the same order. The slings are
        /// numbered 1 to 4 and get HookIndex -1 because they do not hang from a hook.
        /// </summary>
        private static bool TryBuildBottomSlings(
            IReadOnlyList<Line> slingLines,
            IReadOnlyList<double> verticalReactionsKn,
            out List<SlingForceResult> slings,
            out string? error)
        {
            slings = new List<SlingForceResult>(slingLines.Count);
            error = null;
            for (var i = 0; i < slingLines.Count; i++)
            {
                var line = slingLines[i];
                // A negative reaction is clamped to zero, since a sling can only pull; a sling is
                // never given a negative vertical share.
                double reactionKn = Math.Max(0.0, verticalReactionsKn[i]);
                if (!SlingTensionCalculator.TryCalculateFromVerticalReaction(
                        reactionKn,
                        line.To - line.From,
                        out var tension,
                        out var tensionError))
                {
                    // Stops at the first sling that fails and names it by its 1-based number.
                    error = BuildSlingTensionError($"Bottom sling {i + 1}", tensionError);
                    return false;
                }

                slings.Add(new SlingForceResult
                {
                    Index = i + 1,
                    HookIndex = -1,
                    SlingLine = line,
                    UnitDirection = tension.UnitDirection,
                    VerticalReactionKn = reactionKn,
                    TensionKn = tension.TensionKn
                });
            }
            return true;
        }

        /// <summary>
        /// The free legs of a belly sling are its two end segments, each pointed from the point
        /// next to the end toward the end itself. Validation requires at least four points per
        /// path, so the two segments never overlap.
        /// </summary>
        private static IEnumerable<Line> BuildBellyFreeLegsOrderedByY(IReadOnlyList<Point3d> path) =>
            new[]
            {
                new Line(path[1], path[0]),
                new Line(path[path.Count - 2], path[path.Count - 1])
            }.OrderBy(line => line.From.Y);

        private static bool TryBuildTopSlings(
            SlingForceInput input,
            SpreaderInput spreader,
            double reactionNearKn,
            double reactionFarKn,
            out List<SlingForceResult> slings,
            out string? error)
        {
            slings = new List<SlingForceResult>(spreader.TopNearLines.Count + spreader.TopFarLines.Count);
            error = null;
            // Numbering starts at 5 because the four bottom slings take numbers 1 to 4. Near
            // slings come first, then far slings.
            int index = 5;

            // Reaction at the near end of the spreader is carried by the near top slings, shared equally.
            double reactionPerNearSlingKn = reactionNearKn / spreader.TopNearLines.Count;
            foreach (var line in spreader.TopNearLines)
            {
                if (!TryBuildTopSling(index++, spreader.TopNearHookIndex, line, reactionPerNearSlingKn, "Top-near sling", out var result, out error))
                    return false;
                slings.Add(result!);
            }

            // Same equal split for the far end. For example, a far reaction of 35 kN over two far
            // lines gives 17.5 kN to each. Validation ensures at least one line per side, so the
            // division is never by zero.
            double reactionPerFarSlingKn = reactionFarKn / spreader.TopFarLines.Count;
            foreach (var line in spreader.TopFarLines)
            {
                if (!TryBuildTopSling(index++, spreader.TopFarHookIndex, line, reactionPerFarSlingKn, "Top-far sling", out var result, out error))
                    return false;
                slings.Add(result!);
            }

            return true;
        }

        /// <summary>
        /// On failure, sling stays null and error holds a message that begins with the label, so
        /// callers dereference the result only after a true return.
        /// </summary>
        private static bool TryBuildTopSling(int index, int hookIndex, Line line, double reactionKn, string label, out SlingForceResult? sling, out string? error)
        {
            sling = null;
            error = null;
            if (!SlingTensionCalculator.TryCalculateFromVerticalReaction(reactionKn, line.To - line.From, out var tension, out var tensionError))
            {
                error = BuildSlingTensionError(label, tensionError);
                return false;
            }

            sling = new SlingForceResult
            {
                Index = index,
                HookIndex = hookIndex,
                SlingLine = line,
                UnitDirection = tension.UnitDirection,
                VerticalReactionKn = reactionKn,
                TensionKn = tension.TensionKn
            };
            return true;
        }

        /// <summary>
        /// Each hook's reaction is the vector sum of its top slings' forces plus the sling
        /// self-weight assigned to it, added in +Z. If the near and far hooks share one index,
        /// their slings and weights merge into a single entry. The entries are ordered by hook
        /// index.
        /// </summary>
        private static List<HookReactionResult> GroupTopReactionsByHook(SlingForceInput input, SpreaderInput spreader, IReadOnlyList<SlingForceResult> topSlings)
        {
            // For a spreader, SlingLoad uses SlingIndex: 0 = near top sling, 1 = far top sling.
            var slingWeightsByHook = input.SlingLoads
                .GroupBy(load => load.SlingIndex == 0 ? spreader.TopNearHookIndex : spreader.TopFarHookIndex)
                .ToDictionary(group => group.Key, group => group.Sum(load => load.WeightKn));

            return topSlings
                .GroupBy(sling => sling.HookIndex)
                .OrderBy(group => group.Key)
                .Select(group =>
                {
                    // A hook with no sling load gets a weight of 0 from TryGetValue. Weights keyed
                    // to a hook that has no top sling produce no entry.
                    slingWeightsByHook.TryGetValue(group.Key, out double slingWeightKn);
                    var reaction = group.Aggregate(Vector3d.Zero, (sum, sling) => sum + sling.ForceOnCargoKn)
                        + new Vector3d(0.0, 0.0, slingWeightKn);

                    return new HookReactionResult
                    {
                        HookIndex = group.Key,
                        ReactionKn = reaction
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Free body of the cargo: its weight at the COG, the shackle weights at their lifting
        /// points (non-belly rigs only), and each bottom sling's force at its cargo-side From
        /// point.
        /// </summary>
        private static List<AppliedForceKn> BuildCargoLevelForces(SlingForceInput input, IReadOnlyList<SlingForceResult> bottomSlings)
        {
            var forces = new List<AppliedForceKn>(1 + input.ShackleLoads.Count + bottomSlings.Count)
            {
                new AppliedForceKn(input.CargoCogMm, new Vector3d(0.0, 0.0, -input.CargoWeightKn), "Cargo weight")
            };

            if (input.BellySlingPaths.Count == 0)
            {
                foreach (var load in input.ShackleLoads)
                {
                    forces.Add(new AppliedForceKn(
                        input.LiftingPointsMm[load.LiftingPointIndex],
                        new Vector3d(0.0, 0.0, -load.WeightKn),
                        $"Cargo shackle {load.LiftingPointIndex + 1}"));
                }
            }

            foreach (var sling in bottomSlings)
            {
                forces.Add(new AppliedForceKn(sling.SlingLine.From, sling.ForceOnCargoKn, $"Sling {sling.Index}"));
            }

            return forces;
        }

        /// <summary>
        /// Free body of the spreader: its weight at its centre, each bottom sling's force reversed
        /// at its To point, and each top sling's force at its spreader-side From point.
        /// </summary>
        private static List<AppliedForceKn> BuildSpreaderLevelForces(
            SpreaderInput spreader,
            IReadOnlyList<SlingForceResult> bottomSlings,
            IReadOnlyList<SlingForceResult> topSlings)
        {
            var forces = new List<AppliedForceKn>(1 + bottomSlings.Count + topSlings.Count)
            {
                new AppliedForceKn(spreader.SpreaderCenterMm, new Vector3d(0.0, 0.0, -spreader.SpreaderWeightKn), "Spreader weight")
            };

            foreach (var sling in bottomSlings)
            {
                // The bottom sling end attaches to the spreader; the reaction on the spreader is the opposite force.
                forces.Add(new AppliedForceKn(sling.SlingLine.To, -sling.ForceOnCargoKn, $"Sling {sling.Index} (spreader side)"));
            }

            foreach (var sling in topSlings)
            {
                forces.Add(new AppliedForceKn(sling.SlingLine.From, sling.ForceOnCargoKn, $"Sling {sling.Index}"));
            }

            return forces;
        }

        /// <summary>
        /// The array is modified in place; several loads that name the same lifting point add up.
        /// Indices were range-checked in ValidateInput.
        /// </summary>
        private static void AddShackleLoads(IReadOnlyList<ShackleLoad> shackleLoads, double[] verticalReactionsKn)
        {
            foreach (var load in shackleLoads)
                verticalReactionsKn[load.LiftingPointIndex] += load.WeightKn;
        }

        /// <summary>
        /// Converts the tension calculator's failure code into a message. Any unrecognised code
        /// falls back to a generic message.
        /// </summary>
        private static string BuildSlingTensionError(string label, SlingTensionCalculationError tensionError) =>
            tensionError switch
            {
                SlingTensionCalculationError.InvalidDirection => $"{label} has invalid or zero length.",
                SlingTensionCalculationError.NotUpward => $"{label} is horizontal, downward, or too close to horizontal.",
                SlingTensionCalculationError.InvalidVerticalReaction => $"{label} has an invalid vertical reaction.",
                _ => $"{label} cannot be calculated."
            };

        /// <summary>
        /// Every distribution error other than CogOutsideRectangle is reported as the
        /// non-rectangular case.
        /// </summary>
        private static string BuildDistributionWarningMessage(FourPointBilinearLoadDistributionError distributionError) =>
            distributionError == FourPointBilinearLoadDistributionError.CogOutsideRectangle
                ? "Unable to calculate sling forces: the cargo COG must lie inside the cargo reaction-point rectangle in plan."
                : "Unable to calculate sling forces: the four cargo reaction points must form a rectangle in plan.";

        private static string BuildBeamEquilibriumWarningMessage(TwoSupportBeamEquilibriumError beamError) =>
            beamError switch
            {
                TwoSupportBeamEquilibriumError.InvalidBeamLength => "Unable to calculate spreader forces: the spreader's support points must be distinct.",
                TwoSupportBeamEquilibriumError.NegativeReaction => "Unable to calculate spreader forces: the spreader geometry produces a negative reaction at one support (a sling cannot push).",
                _ => "Unable to calculate spreader forces: invalid spreader load."
            };

        /// <summary>
        /// Returns the first failing rule as a message, or null when all pass. The four lifting
        /// points are required even for belly rigs.
        /// </summary>
        private static string? ValidateInput(SlingForceInput input)
        {
            if (input == null) return "Sling force input is required.";
            if (!MathUtils.IsFinite(input.CargoWeightKn) || input.CargoWeightKn <= 0.0)
                return "Cargo weight must be a positive finite value.";
            if (!input.CargoCogMm.IsValid) return "Cargo COG is invalid.";
            if (input.LiftingPointsMm.Count != 4)
                return "OneSpreader calculation requires exactly four cargo lifting points.";
            if (input.LiftingPointsMm.Any(point => !point.IsValid))
                return "Each lifting point must be valid.";
            if (input.BellySlingPaths.Count == 0 && input.SlingLines.Count != 4)
                return "OneSpreader calculation requires exactly four bottom sling lines.";
            // A belly rig needs a valid bounding box and exactly two paths, each with at least
            // four valid points.
            if (input.BellySlingPaths.Count > 0 && (!input.CargoBoundingBoxMm.IsValid || input.BellySlingPaths.Count != 2 || input.BellySlingPaths.Any(path => path.Count < 4 || path.Any(point => !point.IsValid))))
                return "OneSpreader belly calculation requires a cargo bounding box and two valid belly sling paths.";
            if (input.ShackleLoads.Any(load => load.LiftingPointIndex < 0 || load.LiftingPointIndex >= input.LiftingPointsMm.Count ||
                !MathUtils.IsFinite(load.WeightKn) || load.WeightKn < 0.0))
            {
                return "Shackle loads must reference valid lifting-point indices and have non-negative finite weights.";
            }
            // The uint cast rejects negative indices as well as indices above 1, in a single
            // comparison.
            if (input.SlingLoads.Any(load => (uint)load.SlingIndex > 1 || !MathUtils.IsFinite(load.WeightKn) || load.WeightKn < 0.0))
                return "Sling loads for a spreader rig must reference sling index 0 (top near) or 1 (top far) with a non-negative finite weight.";
            if (input.Spreaders.Count != 1 || input.Spreaders[0].Role != SpreaderRole.Top)
                return "OneSpreader calculation requires exactly one spreader with Role = Top.";

            var spreader = input.Spreaders[0];
            if (!MathUtils.IsFinite(spreader.SpreaderWeightKn) || spreader.SpreaderWeightKn < 0.0)
                return "Spreader weight must be a non-negative finite value.";
            if (!spreader.SpreaderCenterMm.IsValid || !spreader.BottomNearMm.IsValid || !spreader.BottomFarMm.IsValid)
                return "Spreader points must be valid.";
            if (spreader.TopNearLines.Count == 0 || spreader.TopFarLines.Count == 0)
                return "Each side of the spreader requires at least one top sling.";
            if (spreader.TopNearHookIndex < 0 || spreader.TopFarHookIndex < 0)
                return "Each top sling must reference a valid hook index.";

            return null;
        }

        /// <summary>
        /// Used for geometry that cannot be solved. It sets Warning, leaves Error unset and leaves
        /// Residual at its default.
        /// </summary>
        private static SlingForceCalculationResult UnableToCalculate(string warning) =>
            new()
            {
                IsFeasible = false,
                IsBalanced = false,
                Warning = warning
            };

        /// <summary>
        /// Used for invalid input or sling geometry. It sets Error and an empty
        /// EquilibriumResidual.
        /// </summary>
        private static SlingForceCalculationResult Infeasible(string error) =>
            new()
            {
                IsFeasible = false,
                IsBalanced = false,
                Error = error,
                Residual = new EquilibriumResidual()
            };
    }
}
