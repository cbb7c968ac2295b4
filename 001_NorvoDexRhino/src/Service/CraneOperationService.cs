/*
 * Runs a crane move in three stages. Capture snapshots the primary crane, an optional tandem
 * partner and the rigging state into a context. Plan solves the angle deltas with the tandem or
 * single solver, turns them into object motions through CraneMotionBuilder, appends rigging
 * motions and checks each crane against its load chart. Execute hands the plan to
 * CraneMoveExecutor, and Apply chains all three. Capture returns null when a crane lacks parts or
 * reference points, and Plan reports failures as CraneMovePlan.None with a message instead of
 * throwing.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.CraneMotion;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Service.CraneMotion;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Service;

public sealed class CraneOperationService : ICraneOperationService
{
    private readonly ICraneInfoService _craneInfoService;
    private readonly ICraneRiggingService _craneRiggingService;
    private readonly ISingleCraneMotionSolver _singleCraneMotionSolver;
    private readonly ITandemCraneMotionSolver _tandemCraneMotionSolver;

    public CraneOperationService(
        ICraneInfoService craneInfoService,
        ICraneRiggingService craneRiggingService,
        ISingleCraneMotionSolver singleCraneMotionSolver,
        ITandemCraneMotionSolver tandemCraneMotionSolver)
    {
        // Each dependency is null-checked, so a missing service fails at construction rather than
        // during a move.
        _craneInfoService = craneInfoService ?? throw new ArgumentNullException(nameof(craneInfoService));
        _craneRiggingService = craneRiggingService ?? throw new ArgumentNullException(nameof(craneRiggingService));
        _singleCraneMotionSolver = singleCraneMotionSolver ?? throw new ArgumentNullException(nameof(singleCraneMotionSolver));
        _tandemCraneMotionSolver = tandemCraneMotionSolver ?? throw new ArgumentNullException(nameof(tandemCraneMotionSolver));
    }

    /// <summary>
    /// The solver is chosen only from the snapshot's IsTandem flag, the same flag Capture uses to
    /// decide whether to load a partner.
    /// </summary>
    private ICraneMotionSolver SelectCraneMotionSolver(CraneMoveContext context)
        => context.RiggingSnapshot.IsTandem
            ? _tandemCraneMotionSolver
            : _singleCraneMotionSolver;

    public CraneMoveContext? Capture(RhinoDoc doc, CraneMoveRequest request)
    {
        if (doc == null)
            return null;

        var primary = _craneInfoService.FindCraneById(doc, request.CraneId);
        if (primary?.UpperBody == null || primary.Jib == null)
            return null;

        // Without a swing base or sheave point the solvers have no start pose, so no context is
        // built.
        if (primary.SwingBasePoint == Point3d.Unset ||
            primary.CurrentSheavePoint == Point3d.Unset)
            return null;

        var riggingSnapshot = _craneRiggingService.CaptureMotionSnapshot(doc, primary.Id);
        CraneInfo? partner = null;
        // The partner must be as complete as the primary, and any gap aborts the capture instead
        // of falling back to a single-crane move. LoadVector then records the partner sheave minus
        // the primary sheave, and stays zero when there is no partner.
        if (riggingSnapshot.IsTandem)
        {
            partner = _craneInfoService.FindCraneById(doc, riggingSnapshot.PartnerCraneId);
            if (partner?.UpperBody == null || partner.Jib == null)
                return null;

            if (partner.SwingBasePoint == Point3d.Unset ||
                partner.CurrentSheavePoint == Point3d.Unset)
                return null;
        }

        // 运动参数只从起重机信息和绑吊快照构造，避免规划层直接依赖 Rhino 对象模型。
        return new CraneMoveContext
        {
            PrimaryCrane = primary,
            PrimaryStartSwingDeg = primary.CurrentSwingDeg,
            PrimaryStartLuffingDeg = primary.CurrentLuffingDeg,
            PrimaryStartHook = primary.CurrentSheavePoint,
            PartnerCrane = partner,
            PartnerStartSwingDeg = partner?.CurrentSwingDeg ?? 0,
            PartnerStartLuffingDeg = partner?.CurrentLuffingDeg ?? 0,
            PartnerStartHook = partner?.CurrentSheavePoint ?? Point3d.Unset,
            LoadVector = partner == null ? default : partner.CurrentSheavePoint - primary.CurrentSheavePoint,
            RiggingSnapshot = riggingSnapshot,
            MoveAngle = request.MoveAngle,
            KeepRigAtCurrentHeight = request.KeepRigAtCurrentHeight
        };
    }

    /// <summary>
    /// 规划层只计算运动，不执行 Rhino 变换，也不产生撤回；执行后才更新 Rhino 对象属性。
    /// </summary>
    public CraneMovePlan Plan(RhinoDoc doc,
        CraneMoveContext context,
        double swingDeltaDeg,
        double luffingDeltaDeg)
    {
        if (doc == null)
            return CraneMovePlan.None("Document is not available.");

        // A null context is handled through the null-conditional operator and reported as a crane
        // that was not found.
        var primary = context?.PrimaryCrane;
        if (primary == null)
            return CraneMovePlan.None("Crane was not found.");

        // An invalid rigging snapshot stops planning before any solver runs and surfaces the
        // snapshot's own error text.
        if (!context.RiggingSnapshot.IsValid)
            return CraneMovePlan.None(context.RiggingSnapshot.ValidationError);

        CraneMotionSolution solution;
        // Solver exceptions are logged and turned into an empty plan, so callers of Plan never see
        // them thrown.
        try
        {
            solution = SelectCraneMotionSolver(context)
                .Solve(context, swingDeltaDeg, luffingDeltaDeg);
        }
        catch (Exception ex)
        {
            Logger.Error("Crane motion calculation error: ", ex);
            return CraneMovePlan.None(ex.Message);
        }

        try
        {
            var primaryBuild = CraneMotionBuilder.Build(
                doc,
                primary,
                solution.Primary,
                context.PrimaryStartSwingDeg,
                context.PrimaryStartLuffingDeg,
                context.PrimaryStartHook);
            if (!primaryBuild.Success)
                return CraneMovePlan.None(primaryBuild.Message);

            // Motions are ordered with the primary crane first, the partner appended next and
            // rigging motions last.
            var motions = new List<ObjectMotion>(primaryBuild.Motions);
            var hookStates = new List<CraneHookState>();
            if (primaryBuild.HookState != null)
                hookStates.Add(primaryBuild.HookState);
            CraneAngles? partnerAngles = null;
            if (context.RiggingSnapshot.IsTandem)
            {
                // A tandem plan needs both the partner crane and a partner solution.
                // Solution.Partner is read through Value only after this check.
                if (context.PartnerCrane == null || solution.Partner == null)
                    return CraneMovePlan.None("Tandem crane movement was not resolved.");

                var partnerBuild = CraneMotionBuilder.Build(
                    doc,
                    context.PartnerCrane,
                    solution.Partner.Value,
                    context.PartnerStartSwingDeg,
                    context.PartnerStartLuffingDeg,
                    context.PartnerStartHook);
                if (!partnerBuild.Success)
                    return CraneMovePlan.None(partnerBuild.Message);

                // 搭档起重机用自己的起始姿态重建吊钩点，避免继续把主起重机姿态投射到共享载荷上。
                partnerAngles = partnerBuild.Angles;
                motions.AddRange(partnerBuild.Motions);
                if (partnerBuild.HookState != null)
                    hookStates.Add(partnerBuild.HookState);
            }

            // Rigging motion is solved only when at least one builder produced a hook state.
            // Otherwise the plan contains crane motions alone.
            if (hookStates.Count > 0)
            {
                try
                {
                    // 本环绑吊几何由 CraneRiggingService 统一定义；起重机规划层只消费快照，
                    // 避免挂载点、重心偏差和箱子/吊带移动规则在多个调用方之间发生偏离。
                    motions.AddRange(_craneRiggingService.SolveRiggingMotion(
                        context.RiggingSnapshot,
                        hookStates,
                        context.MoveAngle,
                        context.KeepRigAtCurrentHeight));
                }
                catch (Exception ex)
                {
                    Logger.Error("Crane rigging motion calculation error: ", ex);
                    return CraneMovePlan.None(ex.Message);
                }
            }

            // Overload is evaluated at the planned reach from the built angles, using the hook
            // load captured in CraneInfo. The partner overload stays null for single-crane moves.
            return new CraneMovePlan
            {
                PrimaryCraneId = primary.Id,
                Motions = motions,
                PrimaryAngles = primaryBuild.Angles,
                PrimaryOverload = CraneOverload.Evaluate(
                    primary.Id,
                    primary.LoadChart,
                    primaryBuild.Angles.DistanceMm,
                    primary.HookLoad),
                PartnerCraneId = context.PartnerCrane?.Id ?? 0,
                PartnerAngles = partnerAngles,
                PartnerOverload = context.PartnerCrane == null || partnerAngles == null
                    ? null
                    : CraneOverload.Evaluate(
                        context.PartnerCrane.Id,
                        context.PartnerCrane.LoadChart,
                        partnerAngles.DistanceMm,
                        context.PartnerCrane.HookLoad)
            };
        }
        catch (Exception ex)
        {
            Logger.Error("Crane move planning error: ", ex);
            return CraneMovePlan.None(ex.Message);
        }
    }

    public (bool success, string errorMessage) Execute(
        RhinoDoc doc,
        CraneMovePlan plan,
        bool redrawImmediately = true)
    {
        // 执行逻辑统一委托给 CraneMoveExecutor 处理
        return CraneMoveExecutor.Execute(doc, plan, redrawImmediately);
    }

    /// <summary>
    /// Capture, plan and execute run in one call. Only a failed capture is reported here, and a
    /// plan that failed to build is still passed on to Execute.
    /// </summary>
    public (bool success, string errorMessage) Apply(RhinoDoc doc, CraneMoveRequest request)
    {
        var context = Capture(doc, request);
        if (context == null)
            return (false, $"Crane '{request.CraneId}' was not found.");

        var plan = Plan(doc, context, request.SwingDeltaDeg, request.LuffingDeltaDeg);
        return Execute(doc, plan);
    }
}
