/*
 * Moves rigged cargo back to the position captured in its transform snapshot, then deletes that
 * snapshot. The cargo comes from context.CargoId or, failing that, from the first document object
 * that is marked as crane rigging and carries a RiggingCargoId. A missing cargo and a missing
 * snapshot both count as success, so clearing can continue. A corrupt snapshot, a locked cargo or
 * a failed geometry replace fails the step.
 */
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Workflows.CraneRigging.StepHelper;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoDoc = Rhino.RhinoDoc;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps;

/// <summary>
/// Restores the cargo to the position it had before it was rigged.
/// </summary>
public sealed class RestoreCargoOriginStep : ICraneRiggingWorkflowStep
{
    public string Name => "RestoreCargoOrigin";

    public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
    {
        var cargoId = context.CargoId != System.Guid.Empty
            ? context.CargoId
            : FindRiggingCargoId(context.Doc);
        // With no cargo to restore, the step succeeds so later steps still run.
        if (cargoId == System.Guid.Empty)
            return CraneRiggingStepResult.Ok("No cargo rigging origin found.");

        var result = RestoreCargoPosition(context.Doc, cargoId);
        return result.Success
            ? CraneRiggingStepResult.Ok(result.Message)
            : CraneRiggingStepResult.Fail(result.Message);
    }

    private static System.Guid FindRiggingCargoId(RhinoDoc doc)
    {
        // The first matching object wins; objects with an empty or unparseable RiggingCargoId are
        // skipped.
        foreach (var rhObj in doc.Objects)
        {
            if (rhObj == null || rhObj.IsDeleted)
                continue;
            var source = rhObj.Attributes.GetUserString("EllarixRiggingSource");
            if (!"CraneRigging".Equals(source, System.StringComparison.Ordinal))
                continue;
            var raw = rhObj.Attributes.GetUserString("RiggingCargoId");
            if (System.Guid.TryParse(raw, out var id) && id != System.Guid.Empty)
                return id;
        }
        return System.Guid.Empty;
    }

    private static (bool Success, string Message) RestoreCargoPosition(RhinoDoc doc, System.Guid cargoId)
    {
        var cargo = doc.Objects.FindId(cargoId) as InstanceObject;
        // A missing cargo is reported as success because the rigging around it can still be
        // cleared.
        if (cargo == null || cargo.IsDeleted)
            return (true, "Cargo no longer exists; orphan rigging was cleared.");
        if (!CargoTransformSerializer.TryReadOriginalCargoTransform(
                cargo,
                out var originalTransform,
                out var snapshotError))
        {
            // An empty error means no snapshot (legacy rigging, success); a non-empty error means
            // a corrupt snapshot (failure).
            return string.IsNullOrEmpty(snapshotError)
                ? (true, "Legacy rigging had no cargo origin snapshot.")
                : (false, snapshotError);
        }
        // The lock is checked only after a snapshot is found, so locked legacy cargo still passes.
        if (cargo.IsLocked)
            return (false, $"Cargo '{cargoId}' is locked.");

        var currentTransform = cargo.InstanceXform;
        if (!currentTransform.TryGetInverse(out var inverseCurrentTransform))
            return (false, $"Cargo '{cargoId}' has a non-invertible current transform.");

        // Applying original × current⁻¹ to geometry that is now at current yields original; for
        // example, a current +500 X move against an identity original gives a -500 X restore.
        var restoreTransform = originalTransform * inverseCurrentTransform;
        // When the cargo has not moved, the geometry is left alone, but the snapshot is still
        // deleted below.
        if (!restoreTransform.IsIdentity)
        {
            // A duplicate is transformed and swapped in, and the using statement disposes it
            // afterwards.
            using var geometry = cargo.Geometry.Duplicate();
            if (!geometry.Transform(restoreTransform) ||
                !doc.Objects.Replace(cargoId, geometry, false))
            {
                return (false, $"Could not restore cargo '{cargoId}' to its rigging origin.");
            }
            // The cargo is looked up again after Replace so the attribute change targets the
            // current document object.
            if (!(doc.Objects.FindId(cargoId) is InstanceObject restoredCargo))
                return (false, $"Cargo '{cargoId}' is no longer available.");
            cargo = restoredCargo;
        }

        var attributes = cargo.Attributes.Duplicate();
        // Removing the snapshot means a second run finds none and returns the legacy success
        // result.
        attributes.DeleteUserString("RiggingOriginalCargoTransform");
        return doc.Objects.ModifyAttributes(cargo, attributes, quiet: true)
            ? (true, "Restored cargo rigging origin.")
            : (false, $"Could not clear the rigging origin for cargo '{cargoId}'.");
    }
}
