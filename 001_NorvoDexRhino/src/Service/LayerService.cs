/*
 * Gives callers a disposable scope in which every locked layer of the document is unlocked and
 * then relocked on disposal. At construction the scope records the current layer and, for each
 * locked, non-deleted layer, its id, full path and persistent-locking flag. Unlock clears both
 * flags on those layers. Dispose restores the current layer, then each saved lock state, then
 * redraws. Callers are expected to wrap their work in a using block so Dispose runs even when that
 * work throws.
 */
using NorvoDex.Core.Dto.LayerDto;
using NorvoDex.Rhino.Service.Abstraction;
using Rhino;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Service;

public sealed class LayerService : ILayerService
{
    public IDisposable TemporarilyUnlock(RhinoDoc doc)
    {
        if (doc is null) throw new ArgumentNullException(nameof(doc));

        // The snapshot is taken before any unlocking, so Dispose knows which layers to relock.
        var scope = new UnlockScope(doc);

        try
        {
            scope.Unlock();
            return scope;
        }
        catch (Exception unlockException)
        {
            // If unlocking fails partway, the layers already unlocked are relocked before the
            // original exception is rethrown; if that restore also fails, both errors are
            // combined.
            try
            {
                scope.Dispose();
            }
            catch (Exception restoreException)
            {
                throw new AggregateException(
                    "Could not unlock layers or fully restore their original lock states.",
                    unlockException,
                    restoreException);
            }

            throw;
        }
    }

    private sealed class UnlockScope : IDisposable
    {
        private readonly RhinoDoc _doc;
        private readonly LayerLockState[] _states;
        private readonly Guid _currentLayerId;
        private bool _disposed;

        public UnlockScope(RhinoDoc doc)
        {
            _doc = doc;
            _currentLayerId = doc.Layers.CurrentLayer.Id;
            // Only layers locked now are captured, so a layer that was unlocked before the scope
            // stays unlocked afterwards. Sorting by full path fixes the order of unlocking and
            // relocking.
            _states = doc.Layers
                .Where(layer => !layer.IsDeleted && layer.IsLocked)
                .Select(layer => new LayerLockState(
                    layer.Id,
                    layer.FullPath,
                    layer.GetPersistentLocking()))
                .OrderBy(state => state.Name, StringComparer.Ordinal)
                .ToArray();
        }

        public void Unlock()
        {
            foreach (var state in _states)
                SetLockState(state, false, false);
        }

        private void SetLockState(LayerLockState state, bool locked, bool persistentLocking)
        {
            // Lookup is by id, because layers may be added or removed while the scope is open; a
            // layer that is gone is skipped.
            var current = _doc.Layers.FindId(state.Id);
            if (current is null || current.IsDeleted)
                return;

            // A layer already in the target state is left untouched, so no Modify call is made for
            // it.
            if (current.IsLocked == locked && current.GetPersistentLocking() == persistentLocking)
                return;

            using (var private_copy = _doc.Layers[current.Index])
            {
                private_copy.EnsurePrivateCopy();
                private_copy.IsLocked = locked;
                private_copy.SetPersistentLocking(persistentLocking);

                // A failed write throws with the layer's full path, which Dispose collects and
                // Unlock lets propagate.
                if (!_doc.Layers.Modify(private_copy, current.Index, quiet: true))
                    throw new InvalidOperationException(
                        $"Could not {(locked ? "lock" : "unlock")} layer '{state.Name}'.");
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            // The flag is set before restoring, so a second Dispose does nothing even if this one
            // throws.
            _disposed = true;

            // Errors are gathered so that one failing layer does not stop the others from being
            // relocked.
            var exceptions = new System.Collections.Generic.List<Exception>();

            try
            {
                RestoreCurrentLayer();
            }
            catch (Exception exception)
            {
                exceptions.Add(exception);
            }

            foreach (var state in _states)
            {
                try
                {
                    SetLockState(state, true, state.PersistentLocking);
                }
                catch (Exception exception)
                {
                    exceptions.Add(exception);
                }
            }

            try
            {
                _doc.Views.Redraw();
            }
            catch (Exception exception)
            {
                exceptions.Add(exception);
            }

            if (exceptions.Count > 0)
                throw new AggregateException(
                    "Could not fully restore the layer state or redraw the document.",
                    exceptions);
        }

        private void RestoreCurrentLayer()
        {
            var current = _doc.Layers.FindId(_currentLayerId);
            // Nothing is done if the saved layer is gone or is already current.
            if (current is null || current.IsDeleted || _doc.Layers.CurrentLayer.Id == _currentLayerId)
                return;

            if (!_doc.Layers.SetCurrentLayerIndex(current.Index, quiet: true))
                throw new InvalidOperationException("Could not restore the current layer before restoring layer locks.");
        }
    }
}
