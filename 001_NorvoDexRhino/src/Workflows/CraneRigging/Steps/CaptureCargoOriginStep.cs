using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Workflows.CraneRigging.StepHelper;
using Rhino;
using Rhino.DocObjects;
using System;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps
{
    /// <summary>
    /// Records and <b>immediately persists</b> the original-cargo marker as a user string on the cargo instance,
    /// so subsequent operations (including a second <c>Execute</c> call within the same command pass,
    /// which the revision loop triggers after an existing rigging was cleared) always observe it and never
    /// adopt the already-rigged instance transform as the original origin.
    /// </summary>
    public sealed class CaptureCargoOriginStep : ICraneRiggingWorkflowStep
    {
        public string Name => "CaptureCargoOrigin";

        public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
        {
            // Fails only when the cargo is gone, the marker is malformed, or storing it fails. A
            // marker that is already present counts as success, so repeat calls in a revision pass
            // do not fail.
            var (succeeded, message) = CaptureCargoPosition(context.Doc, context.CargoId);
            return !succeeded
                ? CraneRiggingStepResult.Fail(message)
                : CraneRiggingStepResult.Ok(message);
        }

        /// <summary>
        /// Persists the original-cargo marker as an undoable document edit. Idempotent: if a valid marker
        /// is already present (current transform or a previously committed marker), it is left untouched.
        /// </summary>
        private static (bool Succeeded, string Message) CaptureCargoPosition(
            RhinoDoc doc,
            Guid cargoId)
        {
            // FindId can return a deleted object, so the IsDeleted check below is still needed. A
            // non-instance object also fails, because only instances carry an InstanceXform to
            // capture.
            var cargo = doc.Objects.FindId(cargoId);
            if (cargo is not InstanceObject cargoInstance || cargo.IsDeleted)
            {
                return (false, $"Cargo '{cargoId}' is no longer available.");
            }

            // Only whether a valid marker exists matters here. Its value is read later by other
            // steps, so it is discarded.
            if (CargoTransformSerializer.TryReadOriginalCargoTransform(
                    cargoInstance,
                    out _,
                    out var markerError))
            {
                return (true, "Existing cargo rigging origin retained.");
            }

            // A present-but-malformed marker is a hard error (never silently re-captured as the new origin).
            if (markerError.Length > 0)
            {
                return (false, markerError);
            }

            // This is the first capture, so the current instance transform becomes the origin. Any
            // later rigging run then reads this marker rather than the moved transform.
            if (!CargoTransformSerializer.TrySerialize(
                    cargoInstance.InstanceXform,
                    out var serializedTransform))
            {
                return (false, $"Cargo '{cargoId}' has a non-invertible rigging origin.");
            }

            // Stores the marker as a committed, undoable Modify of the object attributes.
            var replacementAttributes = cargo.Attributes.Duplicate();
            // The user-string key must match the one the serializer reads back, or every run would
            // re-capture the origin.
            replacementAttributes.SetUserString(
                "RiggingOriginalCargoTransform",
                serializedTransform);
            // The edit goes through ModifyAttributes on a duplicate instead of mutating
            // cargo.Attributes in place. That way the change is committed to the document and can
            // be undone.
            if (!doc.Objects.ModifyAttributes(cargo, replacementAttributes, quiet: true))
            {
                return (false, $"Could not store the rigging origin for cargo '{cargoId}'.");
            }

            return (true, "Stored cargo rigging origin.");
        }
    }
}
