/*
 * Applies crane motions to the Rhino document as one undoable step. Execute first handles a
 * missing document or a plan without motion, then passes the crane's messages to ExecuteMotions.
 * ExecuteMotions transforms each non-identity motion in order and stops at the first failure. It
 * redraws only when asked and when something actually moved.
 */
using NorvoDex.Core.Dto.CraneDto;
using Rhino;
using System;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Service.CraneMotion;

internal static class CraneMoveExecutor
{
    public static (bool succeeded, string message) Execute(RhinoDoc doc, CraneMovePlan plan, bool redrawImmediately = true)
    {
        if (doc is null)
            return (false, "Document is not available.");

        // A motionless plan with a message is reported as a failure carrying that message. Without
        // a message, it is a success.
        if (!plan.HasMotion)
            return !string.IsNullOrEmpty(plan.Message) ? (false, plan.Message) : (true, "No crane movement.");

        return ExecuteMotions(
            doc,
            plan.Motions,
            $"Move crane '{plan.PrimaryCraneId}'",
            $"Moved crane '{plan.PrimaryCraneId}'.",
            "No crane movement.",
            $"Failed to move crane '{plan.PrimaryCraneId}'.",
            redrawImmediately);
    }

    public static (bool succeeded, string message) ExecuteMotions(
        RhinoDoc doc,
        IReadOnlyList<ObjectMotion> motions,
        string undoName,
        string successMessage,
        string emptyMessage,
        string failureMessage,
        bool redrawImmediately = true)
    {
        if (doc is null)
            return (false, "Document is not available.");

        if (motions.Count == 0)
            return (true, emptyMessage);

        // All transforms share one undo record, which the finally block closes even after an
        // exception. A zero serial is not closed.
        var undoRecord = doc.BeginUndoRecord(undoName);
        var movedCount = 0;
        string? terminalMessage = null;

        try
        {
            foreach (var motion in motions)
            {
                if (motion.Transform.IsIdentity)
                    continue;

                // Passing true replaces the original object. Guid.Empty signals failure and ends
                // the loop, but earlier moves stay applied.
                var xformedId = doc.Objects.Transform(motion.ObjectId, motion.Transform, true);
                if (xformedId == Guid.Empty)
                {
                    terminalMessage = failureMessage;
                    break;
                }

                movedCount++;
            }
        }
        catch (Exception ex)
        {
            // An exception becomes a failure, with its text appended to the failure message.
            terminalMessage = $"{failureMessage}: {ex.Message}";
        }
        finally
        {
            if (undoRecord != 0)
                doc.EndUndoRecord(undoRecord);
        }

        if (terminalMessage is not null)
        {
            // After a partial move the view is still redrawn, so the screen matches the document.
            if (redrawImmediately && movedCount > 0)
                doc.Views.Redraw();

            return (false, terminalMessage);
        }

        // A list holding only identity transforms reaches this point with zero moved and fails. An
        // empty list instead succeeds earlier.
        if (movedCount == 0)
            return (false, failureMessage);

        if (redrawImmediately)
            doc.Views.Redraw();

        return (true, successMessage);
    }
}
