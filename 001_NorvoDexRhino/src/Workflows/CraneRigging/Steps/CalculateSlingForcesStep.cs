/*
 * Computes the forces in the rigging slings as one step of the crane rigging workflow. Execute
 * asks the calculator factory for a calculator that matches the crane count and the input. It then
 * reads the cargo, the "CargoCog" and "RiggingGeometryResult" state stored by earlier steps, and
 * the cargo weight. It builds a SlingForceInput suited to the rigging type, runs the calculator
 * and stores the outcome under "SlingTensionResult" for later steps. The builders share helpers
 * for the self-weight loads of slings and shackles and for matching sling endpoints to the nearest
 * crane hook. Every weight in tons is turned into kN by multiplying by 10.
 */
using System.Diagnostics.CodeAnalysis;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Dto.CraneDto.SlingForceDto;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Core.Service.CraneRigging;
using NorvoDex.Rhino.Utils;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps;

public sealed class CalculateSlingForcesStep : ICraneRiggingWorkflowStep {
    public string Name => "CalculateSlingForces";

    public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context) {
        // A null calculator means this crane count and rigging configuration has no force model,
        // which is handled as a soft skip rather than an error.
        var calculator = SlingForceCalculatorFactory.Resolve(context.CraneIds.Count, context.Input);
        if (calculator == null) {
            var skipped = new SlingForceCalculationResult {
                IsFeasible = false,
                IsBalanced = false,
                Warning = "Sling force calculation is not available for the selected rigging configuration."
            };
            // A placeholder result with IsFeasible false and a warning is stored so that later
            // readers of "SlingTensionResult" still find a value. The step returns Ok, so the
            // workflow carries on.
            context.SetState("SlingTensionResult", skipped);
            return CraneRiggingStepResult.Ok("Sling force calculation is not available for the selected rigging configuration.");
        }

        // The calculator is resolved before the cargo is looked up, so an unsupported
        // configuration is skipped even when the cargo is missing.
        var cargo = context.ValidateTargetInstance();
        if (cargo == null)
            return CraneRiggingStepResult.Fail($"Cargo '{context.CargoId}' not found in document.");
        // Both state entries must already have been stored under these exact keys by earlier
        // steps; if either is missing the step fails without calculating.
        if (!context.TryGetState<Point3d>("CargoCog", out var cargoCog))
            return CraneRiggingStepResult.Fail("Cargo COG was not resolved before force calculation.");
        if (!context.TryGetState<RiggingGeometryResult>("RiggingGeometryResult", out var geometryResult))
            return CraneRiggingStepResult.Fail("Rigging geometry was not calculated before force calculation.");

        // The default is double.MinValue, so a cargo without a Weight value fails the check below
        // just like a zero or negative weight.
        var cargoWeightTons = RhinoObjectUtils.GetDouble(cargo, "Weight", double.MinValue);
        if (cargoWeightTons <= 0d)
            return CraneRiggingStepResult.Fail($"Cargo '{context.CargoId}' has no valid weight set.");

        // The weight is passed in kN, for example 25 t becomes 250 kN. Sling, shackle and spreader
        // weights use the same factor of 10, so all loads share one unit.
        if (!TryCreateForceInput(context, geometryResult, cargoCog, cargoWeightTons * 10d, out var input, out var error))
            return CraneRiggingStepResult.Fail(error);

        var result = calculator.Calculate(input);
        // An infeasible result that carries a warning is stored and reported as Ok with that
        // warning. Without a warning it is a failure using Error or a generic message, and in that
        // case this step stores nothing.
        if (!result.IsFeasible) {
            if (!string.IsNullOrWhiteSpace(result.Warning)) {
                context.SetState("SlingTensionResult", result);
                return CraneRiggingStepResult.Ok(result.Warning);
            }

            return CraneRiggingStepResult.Fail(result.Error ?? "Sling force calculation failed.");
        }

        context.SetState("SlingTensionResult", result);
        return CraneRiggingStepResult.Ok();
    }

    /// <summary>
    /// Dispatches on RiggingType to a builder. On success input is filled and error is empty; on
    /// failure error holds the message to report.
    /// </summary>
    private static bool TryCreateForceInput(CraneRiggingWorkflowContext context, RiggingGeometryResult geometry,
        Point3d cargoCog, double cargoWeightKn,
        [NotNullWhen(true)] out SlingForceInput? input, [NotNullWhen(false)] out string? error) {
        switch (context.Input.RiggingType) {
        case RiggingType.OneSpreader:
            if (!TryBuildOneSpreaderInput(context, geometry, cargoCog, cargoWeightKn, out input, out error))
                return false;
            // The spreader builders leave error null on success, so it is reset to empty here.
            // Every successful path then returns the same empty error as the slings-only builders.
            error = string.Empty;
            return true;

        case RiggingType.TwoSpreaders:
            if (!TryBuildTwoSpreadersInput(context, geometry, cargoCog, cargoWeightKn, out input, out error))
                return false;
            error = string.Empty;
            return true;

        case RiggingType.ThreeSpreaders:
            if (!TryBuildThreeSpreadersInput(context, geometry, cargoCog, cargoWeightKn, out input, out error))
                return false;
            error = string.Empty;
            return true;

        case RiggingType.SlingsOnly:
            // Slings-only rigging has two models: straight slings from the lifting points to the
            // hooks, or continuous belly slings passed around the cargo.
            if (!context.Input.EnableBellySlings)
                return TryCreateStraightSlingInput(context, geometry, cargoCog, cargoWeightKn, out input, out error);
            return TryCreateBellySlingInput(context, geometry, cargoCog, cargoWeightKn, out input, out error);

        default:
            // An empty input is returned with the error so the out parameter is still assigned for
            // unknown rigging types.
            input = new SlingForceInput();
            error = $"Sling force calculation is not implemented for rigging type '{context.Input.RiggingType}'.";
            return false;
        }
    }

    private static bool TryCreateStraightSlingInput(CraneRiggingWorkflowContext context,
        RiggingGeometryResult geometry, Point3d cargoCog, double cargoWeightKn,
        out SlingForceInput input, out string error) {
        input = new SlingForceInput();
        // Exactly four lifting points and four sling lines are required; any other count is
        // rejected before hooks are matched.
        if (geometry.LiftingPoints.Count != 4 || geometry.SlingLines.Count != 4) {
            error = "Straight slings-only force calculation requires four lifting points and four sling lines.";
            return false;
        }

        // Each sling's To endpoint is matched to a hook, so hookIndexBySling[i] is the hook for
        // SlingLines[i].
        if (!TryMapStraightSlingsToHooks(geometry, out var hookIndexBySling)) {
            error = "Could not associate every sling endpoint with a crane hook.";
            return false;
        }

        input = CreateCommonInput(context, cargoCog, cargoWeightKn, geometry.LiftingPoints);
        input.SlingLines = geometry.SlingLines;
        input.HookIndexBySling = hookIndexBySling;
        error = string.Empty;
        return true;
    }

    private static bool TryCreateBellySlingInput(CraneRiggingWorkflowContext context,
        RiggingGeometryResult geometry, Point3d cargoCog, double cargoWeightKn,
        out SlingForceInput input, out string error) {
        input = new SlingForceInput();
        // Lifting points come from the "LiftingPoints" context state, not from the geometry
        // result. Because the conditions short-circuit, the state is read only after the path
        // count has been confirmed as two.
        if (geometry.SlingPolylinePaths.Count != 2
            || !context.TryGetState<IReadOnlyList<Point3d>>("LiftingPoints", out var liftingPoints)
            || liftingPoints.Count != 4
            || !context.TryGetState<BoundingBox>("CargoBBox", out var cargoBBox)
            || !cargoBBox.IsValid) {
            error = "Belly sling force calculation requires four indexed lifting points, a cargo bounding box, and two continuous sling paths.";
            return false;
        }

        // Both ends of each belly path must land on the same hook, because the sling runs from the
        // hook, under the cargo and back to it.
        if (!TryMapBellySlingsToHooks(geometry, out var hookIndexByBellySling)) {
            error = "Could not associate every continuous belly sling with one crane hook.";
            return false;
        }

        input = CreateCommonInput(context, cargoCog, cargoWeightKn, liftingPoints);
        input.CargoBoundingBoxMm = cargoBBox;
        input.BellySlingPaths = geometry.SlingPolylinePaths;
        input.HookIndexByBellySling = hookIndexByBellySling;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Sling self-weight is always split over four slings here, while there is one shackle load for
    /// each lifting point passed in.
    /// </summary>
    private static SlingForceInput CreateCommonInput(CraneRiggingWorkflowContext context,
        Point3d cargoCog, double cargoWeightKn,
        IReadOnlyList<Point3d> liftingPoints) => new() {
            CargoWeightKn = cargoWeightKn,
            CargoCogMm = cargoCog,
            SlingLoads = CreateSlingLoads(context, 4),
            ShackleLoads = CreateShackleLoads(context, liftingPoints.Count),
            LiftingPointsMm = liftingPoints
        };

    /// <summary>
    /// The total sling weight is spread evenly, for example 2 t over 4 slings gives 20 / 4 = 5 kN
    /// each with SlingIndex 0 to 3. A weight or count of zero or less gives no loads.
    /// </summary>
    private static IReadOnlyList<SlingLoad> CreateSlingLoads(CraneRiggingWorkflowContext context, int slingCount) {
        var slingsWeightTons = context.Input.SlingsWeightTons;
        if (slingsWeightTons <= 0d || slingCount <= 0)
            return Array.Empty<SlingLoad>();

        var weightPerSlingKn = slingsWeightTons * 10d / slingCount;
        return Enumerable.Range(0, slingCount)
            .Select(index => new SlingLoad { SlingIndex = index, WeightKn = weightPerSlingKn })
            .ToArray();
    }

    /// <summary>
    /// The stored shackle weight is applied in full at every lifting point and is not divided, for
    /// example 0.5 t gives 5 kN at each of four points. If the state is missing or not positive, no
    /// loads are added.
    /// </summary>
    private static IReadOnlyList<ShackleLoad> CreateShackleLoads(CraneRiggingWorkflowContext context, int liftingPointCount) {
        if (!context.TryGetState<double>("CargoShackleWeightTons", out var shackleWeightTons) || shackleWeightTons <= 0d)
            return Array.Empty<ShackleLoad>();

        var weightPerShackleKn = shackleWeightTons * 10d;
        return Enumerable.Range(0, liftingPointCount)
            .Select(index => new ShackleLoad { LiftingPointIndex = index, WeightKn = weightPerShackleKn })
            .ToArray();
    }

    /// <summary>
    /// Stops at the first sling whose endpoint matches no hook and returns an empty list, so a
    /// partial mapping is never passed on.
    /// </summary>
    private static bool TryMapStraightSlingsToHooks(RiggingGeometryResult geometry,
        out IReadOnlyList<int> hookIndexBySling) {
        var mapped = new List<int>(geometry.SlingLines.Count);
        foreach (var sling in geometry.SlingLines) {
            if (!TryFindHookIndex(geometry, sling.To, out var hookIndex)) {
                hookIndexBySling = Array.Empty<int>();
                return false;
            }

            mapped.Add(hookIndex);
        }

        hookIndexBySling = mapped;
        return true;
    }

    private static bool TryMapBellySlingsToHooks(RiggingGeometryResult geometry,
        out IReadOnlyList<int> hookIndexByBellySling) {
        var mapped = new List<int>(geometry.SlingPolylinePaths.Count);
        foreach (var path in geometry.SlingPolylinePaths) {
            // Paths with fewer than two points are rejected before path[0] and path[^1] are read.
            // The hook of the start point is recorded for the path.
            if (path.Count < 2
                || !TryFindHookIndex(geometry, path[0], out var startHook)
                || !TryFindHookIndex(geometry, path[^1], out var endHook)
                || startHook != endHook) {
                hookIndexByBellySling = Array.Empty<int>();
                return false;
            }

            mapped.Add(startHook);
        }

        hookIndexByBellySling = mapped;
        return true;
    }

    /// <summary>
    /// Finds the hook whose closest point lies nearest to the endpoint. For example, if hook 0 has
    /// points at distances 3 and 8 and hook 1 has one at 2, the result is hook 1. Hooks with no
    /// points are skipped and ties keep the lower index. There is no distance limit, so the result
    /// is false only when no hook has any points.
    /// </summary>
    private static bool TryFindHookIndex(RiggingGeometryResult geometry, Point3d endpoint, out int hookIndex) {
        hookIndex = -1;
        var nearestDistance = double.PositiveInfinity;
        for (var index = 0; index < geometry.Hooks.Count; index++) {
            var points = geometry.Hooks[index].Points;
            if (points.Count == 0)
                continue;

            var distance = points.Min(point => point.DistanceTo(endpoint));
            if (distance >= nearestDistance)
                continue;

            nearestDistance = distance;
            hookIndex = index;
        }

        return hookIndex >= 0;
    }

    // ---------------------------------------------------------------------
    // Rigging-specific input builders
    // ---------------------------------------------------------------------

    private static bool TryBuildOneSpreaderInput(
        CraneRiggingWorkflowContext context,
        RiggingGeometryResult geometryResult,
        Point3d cargoCog,
        double cargoWeightKn,
        out SlingForceInput input,
        out string error) {

        // These stay null on every failure path, and on success only input is set.
        input = null;
        error = null;

        if (geometryResult.LiftingPoints.Count != 4) {
            error = "OneSpreader force calculation requires four cargo lifting points.";
            return false;
        }

        // Without belly slings the first four sling lines are the bottom slings
        // below the spreader; with belly slings enabled there are none.
        var bottomCount = context.Input.EnableBellySlings ? 0 : 4;
        // The remaining lines are the top slings. For example, 8 lines without belly slings give 4
        // top slings, 2 per side; with belly slings, 2 lines give 1 per side.
        var topCount = geometryResult.SlingLines.Count - bottomCount;
        if (topCount <= 0 || topCount % 2 != 0) {
            error = "OneSpreader force calculation requires an even, positive number of top slings.";
            return false;
        }

        // SpreaderPoints must hold four points; indices 2 and 3 are taken below as the spreader's
        // bottom near and far attach points.
        if (geometryResult.SpreaderPoints.Count != 4) {
            error = "OneSpreader force calculation requires spreader top/bottom attach points.";
            return false;
        }

        // Without belly slings the box stays Unset and is passed on as is.
        BoundingBox cargoBBox = BoundingBox.Unset;
        if (context.Input.EnableBellySlings) {
            if (geometryResult.SlingPolylinePaths.Count != 2
                || !context.TryGetState<BoundingBox>("CargoBBox", out cargoBBox)
                || !cargoBBox.IsValid) {
                error = "OneSpreader belly force calculation requires two belly paths and a cargo bounding box.";
                return false;
            }
        }

        // The sling list is read in order: the bottom slings first, then perSide near top slings,
        // then the remaining far top slings.
        var perSide = topCount / 2;
        var allSlings = geometryResult.SlingLines;
        var bottomLines = allSlings.Take(bottomCount).ToArray();
        var topNearLines = allSlings.Skip(bottomCount).Take(perSide).ToArray();
        var topFarLines = allSlings.Skip(bottomCount + perSide).ToArray();

        var bottomNear = geometryResult.SpreaderPoints[2];
        var bottomFar = geometryResult.SpreaderPoints[3];

        // Only the first line of each side is matched to a hook, and that one index stands for the
        // whole side in the spreader input.
        if (!TryFindHookIndex(geometryResult, topNearLines[0].To, out var topNearHookIndex)) {
            error = "Could not associate the top-near sling with a crane hook.";
            return false;
        }
        if (!TryFindHookIndex(geometryResult, topFarLines[0].To, out var topFarHookIndex)) {
            error = "Could not associate the top-far sling with a crane hook.";
            return false;
        }

        // A missing TopSpreader contributes zero weight rather than failing.
        var topSpreaderWeightKn = (context.Input.TopSpreader?.WeightTons ?? 0d) * 10d;

        // Sling self-weight is split over two slings here, and shackle loads are left out when
        // belly slings are used. The bottom lines, the belly paths and the box are all passed, and
        // any of these may be empty or Unset depending on the belly setting.
        input = new SlingForceInput {
            CargoWeightKn = cargoWeightKn,
            CargoCogMm = cargoCog,
            SlingLoads = CreateSlingLoads(context, 2),
            ShackleLoads = context.Input.EnableBellySlings
                ? Array.Empty<ShackleLoad>()
                : CreateShackleLoads(context, geometryResult.LiftingPoints.Count),
            LiftingPointsMm = geometryResult.LiftingPoints,
            SlingLines = bottomLines,
            CargoBoundingBoxMm = cargoBBox,
            BellySlingPaths = geometryResult.SlingPolylinePaths,
            Spreaders = new[] {
                new SpreaderInput {
                    // The single top spreader carries the cargo through its bottom attach points
                    // and hangs from the near and far top lines.
                    Role = SpreaderRole.Top,
                    SpreaderWeightKn = topSpreaderWeightKn,
                    SpreaderCenterMm = geometryResult.SpreaderCenter,
                    BottomNearMm = bottomNear,
                    BottomFarMm = bottomFar,
                    TopNearLines = topNearLines,
                    TopFarLines = topFarLines,
                    TopNearHookIndex = topNearHookIndex,
                    TopFarHookIndex = topFarHookIndex,
                },
            },
        };

        return true;
    }

    private static bool TryBuildTwoSpreadersInput(
        CraneRiggingWorkflowContext context,
        RiggingGeometryResult geometryResult,
        Point3d cargoCog,
        double cargoWeightKn,
        out SlingForceInput input,
        out string error) {

        input = null;
        error = null;

        if (geometryResult.LiftingPoints.Count != 4) {
            error = "TwoSpreaders force calculation requires four cargo lifting points.";
            return false;
        }

        // The eight lines are read by position: 0 to 3 are bottom slings, 4 and 5 the top slings
        // of the first spreader, and 6 and 7 those of the second.
        if (geometryResult.SlingLines.Count != 8) {
            error = "TwoSpreaders force calculation requires eight sling lines (4 bottom + 4 top).";
            return false;
        }

        // Only Lower placements count, and their order in SpreaderPlacements decides which one is
        // paired with bottom slings 0 and 1 or with 2 and 3.
        var spreaders = geometryResult.SpreaderPlacements
            .Where(sp => sp.Role == SpreaderRole.Lower)
            .ToArray();
        if (spreaders.Length != 2) {
            error = "TwoSpreaders force calculation requires exactly two lower spreader placements.";
            return false;
        }

        var bottomSlings = geometryResult.SlingLines.Take(4).ToArray();
        var topOfNear = new[] { geometryResult.SlingLines[4], geometryResult.SlingLines[5] };
        var topOfFar = new[] { geometryResult.SlingLines[6], geometryResult.SlingLines[7] };

        // Each of the four top slings is matched to its own hook, unlike the one-spreader case,
        // which matches one line per side.
        if (!TryFindHookIndex(geometryResult, topOfNear[0].To, out var nearTopHook)) {
            error = "Could not associate the near spreader top slings with a crane hook.";
            return false;
        }
        if (!TryFindHookIndex(geometryResult, topOfNear[1].To, out var nearTopHook1)) {
            error = "Could not associate the far spreader top slings with a crane hook.";
            return false;
        }
        if (!TryFindHookIndex(geometryResult, topOfFar[0].To, out var farTopHook)) {
            error = "Could not associate the near spreader top slings with a crane hook.";
            return false;
        }
        if (!TryFindHookIndex(geometryResult, topOfFar[1].To, out var farTopHook1)) {
            error = "Could not associate the far spreader top slings with a crane hook.";
            return false;
        }

        // Both lower spreaders get the same CraneSpreader weight, which is zero when none is set.
        var craneSpreaderWeightKn = (context.Input.CraneSpreader?.WeightTons ?? 0d) * 10d;

        // The spreaders' bottom attach points are the start points of the bottom slings: 0 and 1
        // for the first spreader, 2 and 3 for the second.
        var bottomNear = geometryResult.SlingLines[0].From;
        var bottomFar = geometryResult.SlingLines[1].From;
        var topBottomNear = geometryResult.SlingLines[2].From;
        var topBottomFar = geometryResult.SlingLines[3].From;

        input = new SlingForceInput {
            CargoWeightKn = cargoWeightKn,
            CargoCogMm = cargoCog,
            SlingLoads = CreateSlingLoads(context, 4),
            ShackleLoads = CreateShackleLoads(context, geometryResult.LiftingPoints.Count),
            LiftingPointsMm = geometryResult.LiftingPoints,
            SlingLines = bottomSlings,
            Spreaders = new[] {
                new SpreaderInput {
                    // The first lower spreader hangs from top slings 4 and 5; the second, below,
                    // uses 6 and 7 with bottom slings 2 and 3.
                    Role = SpreaderRole.Lower,
                    SpreaderWeightKn = craneSpreaderWeightKn,
                    SpreaderCenterMm = spreaders[0].Center,
                    BottomNearMm = bottomNear,
                    BottomFarMm = bottomFar,
                    TopNearLines = new[] { topOfNear[0] },
                    TopFarLines = new[] { topOfNear[1] },
                    TopNearHookIndex = nearTopHook,
                    TopFarHookIndex = nearTopHook1,
                },
                new SpreaderInput {
                    Role = SpreaderRole.Lower,
                    SpreaderWeightKn = craneSpreaderWeightKn,
                    SpreaderCenterMm = spreaders[1].Center,
                    BottomNearMm = topBottomNear,
                    BottomFarMm = topBottomFar,
                    TopNearLines = new[] { topOfFar[0] },
                    TopFarLines = new[] { topOfFar[1] },
                    TopNearHookIndex = farTopHook,
                    TopFarHookIndex = farTopHook1,
                },
            },
        };

        return true;
    }

    private static bool TryBuildThreeSpreadersInput(
        CraneRiggingWorkflowContext context,
        RiggingGeometryResult geometryResult,
        Point3d cargoCog,
        double cargoWeightKn,
        out SlingForceInput input,
        out string error) {

        input = null;
        error = null;

        if (geometryResult.LiftingPoints.Count != 4) {
            error = "ThreeSpreaders force calculation requires four cargo lifting points.";
            return false;
        }

        // ThreeSpreaders layout: 4 bottom + 4 lower-spreader top + 2 to 4 hook slings.
        var slingCount = geometryResult.SlingLines.Count;
        // Lines after the first eight are hook slings and 2 to 4 are accepted. For example, 12
        // lines give 4 hook slings, 2 per side, while 11 give 3, which split as 1 near and 2 far.
        var hookCount = slingCount - 8;
        if (hookCount < 2 || hookCount > 4) {
            error = $"ThreeSpreaders force calculation expects 10 or 12 sling lines, got {slingCount}.";
            return false;
        }

        var spreaders = geometryResult.SpreaderPlacements
            .Where(sp => sp.Role == SpreaderRole.Lower)
            .ToArray();
        if (spreaders.Length != 2) {
            error = "ThreeSpreaders force calculation requires exactly two lower spreader placements.";
            return false;
        }

        // Top spreader is the single SpreaderRole.Top in the result.
        var topSpreader = geometryResult.SpreaderPlacements.FirstOrDefault(sp => sp.Role == SpreaderRole.Top);
        // FirstOrDefault takes the first Top placement found, and a missing one is a failure.
        if (topSpreader == null) {
            error = "ThreeSpreaders force calculation requires a top spreader placement.";
            return false;
        }

        var bottomSlings = geometryResult.SlingLines.Take(4).ToArray();
        // The lower spreaders' top slings are used in reverse direction.
        var middleTop = new[] {
            new Line(geometryResult.SlingLines[4].To, geometryResult.SlingLines[4].From),
            new Line(geometryResult.SlingLines[5].To, geometryResult.SlingLines[5].From),
            new Line(geometryResult.SlingLines[6].To, geometryResult.SlingLines[6].From),
            new Line(geometryResult.SlingLines[7].To, geometryResult.SlingLines[7].From),
        };
        // Everything past index 7 is a hook sling running from the top spreader to a crane hook.
        var hookSlings = geometryResult.SlingLines.Skip(8).ToArray();

        // The first half, rounded down, is the near side; the rest is the far side.
        var hookNear = hookSlings.Take(hookCount / 2).ToArray();
        var hookFar = hookSlings.Skip(hookCount / 2).ToArray();

        // As with the one spreader, only the first hook sling on each side is matched to a hook.
        if (!TryFindHookIndex(geometryResult, hookNear[0].To, out var nearHook)) {
            error = "Could not associate the top-near hook slings with a crane hook.";
            return false;
        }
        if (!TryFindHookIndex(geometryResult, hookFar[0].To, out var farHook)) {
            error = "Could not associate the top-far hook slings with a crane hook.";
            return false;
        }

        var craneSpreaderWeightKn = (context.Input.CraneSpreader?.WeightTons ?? 0d) * 10d;
        var topSpreaderWeightKn = (context.Input.TopSpreader?.WeightTons ?? 0d) * 10d;

        // Lower spreader bottoms come from the bottom sling starts, the top spreader's from its attach points.
        var bottomNear = geometryResult.SlingLines[0].From;
        var bottomFar = geometryResult.SlingLines[1].From;
        var topBottomNear = geometryResult.SlingLines[2].From;
        var topBottomFar = geometryResult.SlingLines[3].From;
        // The top spreader's bottom attach points are taken from SpreaderPoints 2 and 3, as in the
        // one-spreader layout.
        var topSpreaderBottomNear = geometryResult.SpreaderPoints[2];
        var topSpreaderBottomFar = geometryResult.SpreaderPoints[3];

        // Hook-sling loads are numbered from 4 so their indices do not clash with bottom slings 0
        // to 3. For example, 2 t over 2 hook slings gives 10 kN each at SlingIndex 4 and 5.
        var hookSlingStartIndex = 4;
        var hookSlingWeightKn = context.Input.SlingsWeightTons > 0d
            ? context.Input.SlingsWeightTons * 10d / hookCount
            : 0d;
        // The sling weight is spread only over the hook slings. The bottom and middle slings get
        // no self-weight load in this layout.
        var hookSlingLoads = hookSlingWeightKn > 0d
            ? Enumerable.Range(0, hookCount)
                .Select(i => new SlingLoad { SlingIndex = hookSlingStartIndex + i, WeightKn = hookSlingWeightKn })
                .ToArray()
            : Array.Empty<SlingLoad>();

        // Three spreaders are passed: the two lower ones, whose top lines are the reversed middle
        // slings, and the top spreader, whose top lines are the hook slings.
        input = new SlingForceInput {
            CargoWeightKn = cargoWeightKn,
            CargoCogMm = cargoCog,
            SlingLoads = hookSlingLoads,
            ShackleLoads = CreateShackleLoads(context, geometryResult.LiftingPoints.Count),
            LiftingPointsMm = geometryResult.LiftingPoints,
            SlingLines = bottomSlings,
            Spreaders = new[] {
                new SpreaderInput {
                    // A hook index of -1, the value TryFindHookIndex leaves when it finds no hook,
                    // marks the lower spreaders, which are not tied to a crane hook here; their
                    // top lines run to the top spreader instead.
                    Role = SpreaderRole.Lower,
                    SpreaderWeightKn = craneSpreaderWeightKn,
                    SpreaderCenterMm = spreaders[0].Center,
                    BottomNearMm = bottomNear,
                    BottomFarMm = bottomFar,
                    TopNearLines = new[] { middleTop[0] },
                    TopFarLines = new[] { middleTop[1] },
                    TopNearHookIndex = -1,
                    TopFarHookIndex = -1,
                },
                new SpreaderInput {
                    Role = SpreaderRole.Lower,
                    SpreaderWeightKn = craneSpreaderWeightKn,
                    SpreaderCenterMm = spreaders[1].Center,
                    BottomNearMm = topBottomNear,
                    BottomFarMm = topBottomFar,
                    TopNearLines = new[] { middleTop[2] },
                    TopFarLines = new[] { middleTop[3] },
                    TopNearHookIndex = -1,
                    TopFarHookIndex = -1,
                },
                new SpreaderInput {
                    Role = SpreaderRole.Top,
                    SpreaderWeightKn = topSpreaderWeightKn,
                    SpreaderCenterMm = topSpreader.Center,
                    BottomNearMm = topSpreaderBottomNear,
                    BottomFarMm = topSpreaderBottomFar,
                    TopNearLines = hookNear,
                    TopFarLines = hookFar,
                    TopNearHookIndex = nearHook,
                    TopFarHookIndex = farHook,
                },
            },
        };

        return true;
    }
}
