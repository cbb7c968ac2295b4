using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Workflows.CraneRigging.StepHelper;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Workflows.CraneRigging.Steps
{
    /// <summary>
    /// Removes all previously drawn rigging objects from the document, regardless of CargoId or CraneId.
    /// All drawn rigging (curves, text dots, instance blocks) is tagged with EllarixRiggingSource, RiggingCargoId and RiggingCraneId.
    /// </summary>
    public sealed class ClearExistingRiggingStep : ICraneRiggingWorkflowStep
    {
        public string Name => "ClearExistingRigging";

        public CraneRiggingStepResult Execute(CraneRiggingWorkflowContext context)
        {
            Logger.Debug("ClearExistingRigging: Scanning document for all existing rigging objects (regardless of CargoId)");

            // Ids are collected first and deleted afterwards, so the object table is not changed
            // while it is being enumerated.
            var oldIds = new List<Guid>();
            foreach (var obj in context.Doc.Objects)
            {
                // This skips both null entries and deleted objects. The null-conditional makes a
                // null obj compare as "not false".
                if (obj?.IsDeleted != false)
                {
                    continue;
                }

                string? source = obj.Attributes.GetUserString("EllarixRiggingSource");
                // Only the source tag is matched, with an exact ordinal comparison. CargoId and
                // CraneId are ignored, so rigging from every cargo and crane is removed.
                if (string.Equals(source, "CraneRigging", StringComparison.Ordinal))
                {
                    oldIds.Add(obj.Id);
                }
            }

            if (oldIds.Count > 0)
            {
                // Verbose action-level statement (not a Debug step-enter): a user may clear multiple
                // pickings per command without intermediate logs, so without this line and the per-step
                // "has finished" debug lines the Revise-loop's clear pass is fully invisible in the log.
                Logger.Info($"ClearExistingRigging: Deleting {oldIds.Count} existing rigging object(s).");
                // The delete result is ignored. An object that could not be deleted simply stays
                // in the document.
                _ = context.Doc.Objects.Delete(oldIds, quiet: true);
            }
            else
            {
                Logger.Debug("ClearExistingRigging: No existing rigging objects found.");
            }

            // A revision restart soft-cancels with the previous picking's sling-force warning armed;
            // every restart passes through this step, so clearing here prevents it leaking into the new run.
            SlingForceWarningConduit.Clear(context.Doc);

            return CraneRiggingStepResult.Ok();
        }
    }
}
