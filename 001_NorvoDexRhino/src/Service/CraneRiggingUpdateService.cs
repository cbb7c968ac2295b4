/*
 * Moves or rotates a cargo block together with its rigging in a Rhino document and reports the
 * outcome as a success flag plus message. Each public entry point wraps a core method in a
 * try/catch and logs the outcome. The angle path takes its motions from CargoAngleMotionPlanner.
 * The height path resolves the cargo bottom and hatch level, finds the rigging and the active
 * crane, captures a motion snapshot and reads each crane's current sheave Z before building
 * per-object transforms. Both paths then hand a list of ObjectMotion values to
 * CraneMoveExecutor.ExecuteMotions.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Service.CraneMotion;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Service.CraneMotion;
using NorvoDex.Rhino.Service.CraneRigging;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.CraneUtils;
using Rhino;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Rhino.Service;

public sealed class CraneRiggingUpdateService : ICraneRiggingUpdateService
{
    private readonly ICraneInfoService _craneInfoService;
    private readonly ICraneRiggingService _craneRiggingService;
    /// <summary>
    /// Built once in the constructor from the same crane-info and rigging services used by the
    /// height path, so both operations read the same sources.
    /// </summary>
    private readonly CargoAngleMotionPlanner _cargoAngleMotionPlanner;

    public CraneRiggingUpdateService(
        ICraneInfoService craneInfoService,
        ICraneRiggingService craneRiggingService,
        ITandemCargoAngleSolver tandemCargoAngleSolver)
    {
        _craneInfoService = craneInfoService ?? throw new ArgumentNullException(nameof(craneInfoService));
        _craneRiggingService = craneRiggingService ?? throw new ArgumentNullException(nameof(craneRiggingService));
        _cargoAngleMotionPlanner = new CargoAngleMotionPlanner(_craneInfoService, _craneRiggingService, tandemCargoAngleSolver);
    }

    /// <summary>
    /// The catch turns any unexpected exception into a failed result, so a caller only ever has to
    /// check success.
    /// </summary>
    public (bool success, string errorMessage) ApplyCargoAndRigHeight(RhinoDoc doc, Guid cargoId, double heightAboveHatchMm)
    {
        try
        {
            var result = ApplyCargoAndRigHeightCore(doc, cargoId, heightAboveHatchMm);
            if (result.Success)
            {
                Logger.Info($"Apply cargo height succeeded: {result.Message}");
            }
            else
            {
                Logger.Error($"Apply cargo height failed: {result.Message}");
            }

            return result;
        }
        catch (Exception ex)
        {
            Logger.Error("Apply cargo height failed unexpectedly.", ex);
            return (false, $"Apply cargo height failed unexpectedly. {ex.Message}");
        }
    }

    /// <summary>
    /// Same wrapping as ApplyCargoAndRigHeight: core failures come back as results and are logged
    /// as errors, while exceptions become a failed result carrying the exception message.
    /// </summary>
    public (bool success, string errorMessage) ApplyCargoAndRigAngle(RhinoDoc doc, Guid cargoId, double targetAngleDeg)
    {
        try
        {
            var result = ApplyCargoAndRigAngleCore(doc, cargoId, targetAngleDeg);
            if (result.Success)
            {
                Logger.Info($"Apply cargo angle succeeded: {result.Message}");
            }
            else
            {
                Logger.Error($"Apply cargo angle failed: {result.Message}");
            }

            return result;
        }
        catch (Exception ex)
        {
            Logger.Error("Apply cargo angle failed unexpectedly.", ex);
            return (false, $"Apply cargo angle failed unexpectedly. {ex.Message}");
        }
    }

    private (bool Success, string Message) ApplyCargoAndRigAngleCore(RhinoDoc doc, Guid cargoId, double targetAngleDeg)
    {
        var plan = _cargoAngleMotionPlanner.Plan(doc, cargoId, targetAngleDeg);
        // A successful plan with no motions is returned unchanged, so a no-op angle reports the
        // planner's own message without calling the executor.
        if (!plan.Success || plan.Motions.Count == 0)
        {
            return (plan.Success, plan.Message);
        }

        var motionResult = CraneMoveExecutor.ExecuteMotions(
            doc,
            plan.Motions,
            "Apply Cargo Angle",
            "Applied cargo angle.",
            "No cargo angle change.",
            "Failed to apply cargo angle");
        // An executor failure is passed through as is; on success its message is replaced by a
        // summary whose angles are formatted to at most two decimals.
        if (!motionResult.succeeded)
        {
            return motionResult;
        }

        return (true, $"Rotated cargo and {plan.RiggingPartCount} rigging part(s) to {plan.TargetAngleDeg:0.##}° (delta {plan.DeltaAngleDeg:0.##}°).");
    }

    private (bool Success, string Message) ApplyCargoAndRigHeightCore(RhinoDoc doc, Guid cargoId, double heightAboveHatchMm)
    {
        // NaN or infinity would flow straight into the target Z and the translation, so they are
        // rejected before any lookup.
        if (double.IsNaN(heightAboveHatchMm) || double.IsInfinity(heightAboveHatchMm))
        {
            return (false, "Height above hatch must be finite.");
        }

        if (!CargoRiggingUpdateHelper.TryResolveCargoAndHatchLevel(
                doc,
                cargoId,
                out var cargoInstance,
                out var cargoBottomZ,
                out var hatchLevelZ,
                out var bottomError))
        {
            return (false, bottomError);
        }

        var riggingParts = RiggingObjectQuery.FindByCargoId(doc, cargoId).ToList();
        if (riggingParts.Count == 0)
        {
            return (false, "No rigging found for the selected cargo.");
        }

        // Example: hatch level 12000, requested height 500 and cargo bottom 11800 give target
        // 12500 and deltaZ 700. A delta within the document's absolute tolerance succeeds before
        // any crane is resolved.
        var targetCargoBottomZ = hatchLevelZ + heightAboveHatchMm;
        var deltaZ = targetCargoBottomZ - cargoBottomZ;
        if (Math.Abs(deltaZ) <= doc.ModelAbsoluteTolerance)
        {
            return (true, $"Cargo bottom is already {heightAboveHatchMm:0.##} mm above hatch level.");
        }

        if (!RiggingCraneIdResolver.TryResolveActiveCraneId(riggingParts, out var craneId, out var craneError))
        {
            return (false, craneError);
        }

        var snapshot = _craneRiggingService.CaptureMotionSnapshot(doc, craneId);
        if (!snapshot.IsValid)
        {
            return (false, snapshot.ValidationError);
        }

        // The snapshot is captured per crane, so it is checked against the selected cargo before
        // its parts are transformed.
        if (snapshot.CargoObjectId != cargoId)
        {
            return (false, "Resolved rigging snapshot does not match the selected cargo.");
        }

        // Hoist lines are stretched relative to the sheave, so every crane in the snapshot needs a
        // current sheave Z first.
        if (!TryResolveCraneSheavePointPosition(doc, snapshot, out var sheaveZByCraneId, out var sheaveError))
        {
            return (false, sheaveError);
        }

        if (!TryBuildRiggingPartMotions(
                cargoInstance,
                riggingParts,
                snapshot,
                sheaveZByCraneId,
                deltaZ,
                out var motions,
                out var motionError))
        {
            return (false, motionError);
        }

        var motionResult = CraneMoveExecutor.ExecuteMotions(
            doc,
            motions,
            "Apply Cargo Height",
            $"Moved cargo and {riggingParts.Count} rigging part(s).",
            "No cargo height change.",
            "Failed to apply cargo height");
        if (!motionResult.succeeded)
        {
            return motionResult;
        }

        return (true,
            $"Moved cargo and {riggingParts.Count} rigging part(s) to {heightAboveHatchMm:0.##} mm above hatch level " +
            $"(Z {targetCargoBottomZ:0.##} mm, delta {deltaZ:0.##} mm).");
    }

    /// <summary>
    /// Collects the current sheave Z for each distinct crane id in the snapshot parts, so a tandem
    /// lift yields two entries. It stops at the first crane that is missing or has an invalid
    /// sheave point, leaving only the entries resolved so far in the output.
    /// </summary>
    private bool TryResolveCraneSheavePointPosition(
        RhinoDoc doc,
        CraneRiggingMotionSnapshot snapshot,
        out IReadOnlyDictionary<int, double> sheaveZByCraneId,
        out string error)
    {
        var resolvedSheaveZByCraneId = new Dictionary<int, double>();
        foreach (var craneId in snapshot.Parts
                     .Select(part => part.CraneId)
                     .Distinct())
        {
            var crane = _craneInfoService.FindCraneById(doc, craneId);
            if (crane is null || !crane.CurrentSheavePoint.IsValid)
            {
                sheaveZByCraneId = resolvedSheaveZByCraneId;
                error = $"Current sheave point is not available for crane {craneId}.";
                return false;
            }

            resolvedSheaveZByCraneId[craneId] = crane.CurrentSheavePoint.Z;
        }

        sheaveZByCraneId = resolvedSheaveZByCraneId;
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// The cargo gets a plain vertical translation by deltaZ, and each snapshot part gets the same
    /// translation unless it is a hoist line. A hoist line's transform comes from its endpoints,
    /// its crane's sheave Z and deltaZ. Only ArgumentException and InvalidOperationException become
    /// error results; other exceptions reach the public catch.
    /// </summary>
    private static bool TryBuildRiggingPartMotions(
        InstanceObject cargo,
        IReadOnlyList<RhinoObject> riggingParts,
        CraneRiggingMotionSnapshot snapshot,
        IReadOnlyDictionary<int, double> sheaveZByCraneId,
        double deltaZ,
        out IReadOnlyList<ObjectMotion> motions,
        out string error)
    {
        motions = Array.Empty<ObjectMotion>();
        error = string.Empty;

        // Lock checks run before any transform is built, so a locked object fails with motions
        // still empty.
        if (cargo.IsLocked)
        {
            error = "Selected cargo is locked.";
            return false;
        }

        foreach (var riggingPart in riggingParts)
        {
            if (riggingPart.IsLocked)
            {
                error = $"Rigging object '{riggingPart.Id}' is locked.";
                return false;
            }
        }

        try
        {
            var cargoTransform = global::Rhino.Geometry.Transform.Translation(0.0, 0.0, deltaZ);
            // Capacity covers the cargo's motion plus one per snapshot part.
            var resolvedMotions = new List<ObjectMotion>(snapshot.Parts.Count + 1)
            {
                new(snapshot.CargoObjectId, cargoTransform)
            };

            foreach (var part in snapshot.Parts)
            {
                var transform = cargoTransform;
                if (part.IsHoistLine)
                {
                    if (!sheaveZByCraneId.TryGetValue(part.CraneId, out var currentSheaveZ))
                    {
                        error = $"Current sheave point is not available for crane {part.CraneId}.";
                        return false;
                    }

                    transform = RiggingMotionTransformResolver.ResolveHoistLineWithTargetUpperZ(part.LineStart, part.LineEnd, currentSheaveZ, deltaZ);
                }

                // Parts whose transform resolves to identity get no motion, so the executor only
                // sees objects that actually move.
                if (!transform.IsIdentity)
                {
                    resolvedMotions.Add(new ObjectMotion(part.ObjectId, transform));
                }
            }

            motions = resolvedMotions;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            error = ex.Message;
            return false;
        }
    }
}
