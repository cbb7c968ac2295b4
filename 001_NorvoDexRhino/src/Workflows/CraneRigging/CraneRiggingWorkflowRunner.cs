/*
 * Runs a workflow's steps in order against one shared context inside a single Rhino undo record,
 * and returns the result of the first step that fails or throws.
 */
using System;
using NorvoDex.Core.Dto.WorkflowDto;
using NorvoDex.Rhino.Utils;

namespace NorvoDex.Rhino.Workflows.CraneRigging;

/// <summary>
/// Executes crane rigging workflows.
/// </summary>
public static class CraneRiggingWorkflowRunner
{
    public static CraneRiggingStepResult Run(ICraneRiggingWorkflow workflow, CraneRiggingWorkflowContext context)
    {
        if (workflow is null)
            return CraneRiggingStepResult.Fail("Workflow is not configured.");

        if (context is null)
            return CraneRiggingStepResult.Fail("Workflow context is not configured.");

        // A workflow with no RiggingType accepts any input; otherwise the types must match, so a
        // OneSpreader workflow rejects TwoSpreaders input before the document is touched.
        if (workflow.RiggingType.HasValue && workflow.RiggingType.Value != context.Input.RiggingType)
        {
            return CraneRiggingStepResult.Fail(
                $"Workflow '{workflow.Name}' expects '{workflow.RiggingType.Value}', but got '{context.Input.RiggingType}'.");
        }
        // A return value of 0 means no record was opened, which the finally block checks.
        var undoRecord = context.Doc.BeginUndoRecord($"Workflow {workflow.Name}");

        try
        {
            foreach (var step in workflow.Steps)
            {
                CraneRiggingStepResult stepResult;
                try
                {
                    stepResult = step.Execute(context);
                }
                catch (Exception ex)
                {
                    // A step exception becomes a failed result carrying the exception message, and
                    // this path skips the Logger.Error call.
                    return CraneRiggingStepResult.Fail(ex.Message);
                }
                if (!stepResult.Success)
                {
                    Logger.Error($"Workflow '{workflow.Name}' failed at step '{step.Name}': {stepResult.Message}");
                    return stepResult;
                }
            }

            Logger.Info($"Workflow '{workflow.Name}' completed successfully.");
            return CraneRiggingStepResult.Ok($"Workflow '{workflow.Name}' completed.");
        }
        finally
        {
            // Runs on every exit, so changes from steps that completed before a failure stay in
            // the document, grouped under this one undo entry.
            if (undoRecord != 0)
                context.Doc.EndUndoRecord(undoRecord);
        }
    }
}
