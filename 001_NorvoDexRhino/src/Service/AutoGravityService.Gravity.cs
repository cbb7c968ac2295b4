using System;
using System.Collections.Generic;
using System.Linq;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Service;

public sealed partial class AutoGravityService
{
    /// <summary>
    /// One gravity pass after the debounce: the blocks queued for the document are taken off the
    /// queue and dropped onto the highest support under them, or onto the document's floor. While
    /// the pass runs, IsApplyingGravity keeps its own moves from being queued again.
    /// </summary>
    private void ApplyGravityOnce(uint docSerial)
    {
        if (_disposed) return;
        if (!_states.TryGetValue(docSerial, out var st) || !st.Enabled) return;

        var doc = RhinoDoc.FromRuntimeSerialNumber(docSerial);
        if (doc is null) return;

        List<Guid> movedIds;
        lock (st.LockObj)
        {
            if (st.IsApplyingGravity || st.PendingMovedIds.Count == 0) return;

            movedIds = st.PendingMovedIds.ToList();
            st.PendingMovedIds.Clear();
            st.IsApplyingGravity = true;
        }

        var undoRecord = doc.BeginUndoRecord("Auto gravity");
        try
        {
            // Blocks deleted since they were queued are skipped.
            var movedObjects = movedIds
                .Select(id => doc.Objects.FindId(id))
                .Where(o => o is not null && !o.IsDeleted && _isCargoOrCover(o))
                .ToList();
            if (movedObjects.Count == 0) return;

            if (_cargoTransformationService.MoveByGravity(doc, movedObjects, GetFloor(doc)) > 0)
            {
                doc.Views.Redraw();
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Auto gravity failed.", ex);
        }
        finally
        {
            if (undoRecord != 0)
                doc.EndUndoRecord(undoRecord);

            lock (st.LockObj)
            {
                st.IsApplyingGravity = false;
            }
        }
    }
}
