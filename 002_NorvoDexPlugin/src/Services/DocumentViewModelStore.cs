using NorvoDex.Rhino.Utils;
using Rhino;

namespace NorvoDex.Plugin.Services
{
    /// <summary>
    /// Central, runtime-serial-number-keyed registry for disposable objects
    /// (e.g. ViewModels) that must be released when the associated document is closed.
    /// </summary>
    public static class DocumentViewModelStore
    {
        /// <summary>
        /// Keyed by runtime serial number rather than the document object, so no document reference
        /// is held; this static dictionary has no locking and assumes calls from one thread.
        /// </summary>
        private static readonly Dictionary<uint, List<IDisposable>> _store = [];

        /// <summary>
        /// Associates a disposable with the given document.
        /// </summary>
        public static void Register(RhinoDoc doc, IDisposable viewModelDisposable)
        {
            // Null documents or disposables are ignored silently.
            if (doc == null || viewModelDisposable == null) return;

            uint runtimeSerialNumber = doc.RuntimeSerialNumber;

            if (!_store.TryGetValue(runtimeSerialNumber, out var list))
            {
                list = [];
                _store[runtimeSerialNumber] = list;
            }

            Logger.Debug($"Registering VM {runtimeSerialNumber} => {viewModelDisposable.GetType().FullName}");
            list.Add(viewModelDisposable);
        }

        /// <summary>
        /// Disposes all registered objects for the given document and removes them
        /// from the registry. Called from DocumentClosed / prune path.
        /// </summary>
        public static void DisposeDocument(RhinoDoc doc)
        {
            if (doc == null) return;

            uint runtimeSerialNumber = doc.RuntimeSerialNumber;

            if (!_store.TryGetValue(runtimeSerialNumber, out var list))
                return;

            // Each dispose is isolated so one failing view model does not stop the rest from being
            // released.
            foreach (var viewModelDisposable in list)
            {
                try
                {
                    viewModelDisposable.Dispose();
                    Logger.Debug($"Dispose VM {runtimeSerialNumber} => {viewModelDisposable.GetType().FullName}");
                }
                catch (Exception ex)
                {
                    Logger.Error($"Dispose VM error: {ex.Message}");
                }
            }

            // The entry is removed even if some disposals failed, so nothing is disposed twice.
            _store.Remove(runtimeSerialNumber);
        }
    }
}
