/*
 * Loads a ship-specific layer management configuration, reports and changes the model visibility
 * of named layers, and tells a caller when a document's layer table changes. GetConfiguration
 * reads the ship type stored in the document, locates the JSON file for that ship type and
 * deserializes it. It then appends a "Visibility Line" entry when no existing entry matches.
 * GetVisibility and SetVisibility both deduplicate the requested paths case-insensitively and
 * resolve them through FindLayers, which skips paths with no layer and deleted layers. Watch
 * returns a subscription that merges layer table events into one callback on the next idle pass.
 */
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.LayerManagement;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Service;

public sealed class DocumentLayerVisibilityService : IDocumentLayerVisibilityService
{
    public const string ConfigurationFileName = "layer-management.json";

    public LayerManagementConfig GetConfiguration(RhinoDoc? document)
    {
        if (document == null)
            throw new InvalidOperationException("No document is available.");

        // The ship type is passed to the file lookup, so an empty value stops here before any
        // search is made.
        var shipType = DocumentUtils.GetDocumentKeyValue(document, "Ship_Type");
        if (shipType.Length == 0)
            throw new InvalidOperationException("Ship_Type is not configured in this document.");

        // A false return and a null path are both treated as not found.
        if (!FileUtils.TryFindFilePath(ConfigurationFileName, out var filePath, shipType) || filePath == null)
            throw new FileNotFoundException($"{ConfigurationFileName} was not found for '{shipType}'. Check the ship folder.");

        var configuration = ObjectMapper.Deserialize<LayerManagementConfig>(File.ReadAllText(filePath));
        // This runs on every load, so the entry is present even when the JSON lacks it; the file
        // on disk is not rewritten.
        EnsureVisibilityLineEntry(configuration);
        return configuration;
    }

    internal static void EnsureVisibilityLineEntry(LayerManagementConfig configuration)
    {
        // A missing Vessel list becomes empty so the Any check and the Add below do not fail on
        // null.
        configuration.Vessel ??= [];

        const string label = "Visibility Line";
        const string layerPath = "Visibility Line";
        // An item counts as present when its label or any of its layer paths matches, ignoring
        // case; an item labelled "Hull" whose Layers contain "visibility line" also prevents the
        // addition.
        var exists = configuration.Vessel.Any(item =>
            string.Equals(item.Label, label, StringComparison.OrdinalIgnoreCase) ||
            item.Layers.Any(path => string.Equals(path, layerPath, StringComparison.OrdinalIgnoreCase)));
        if (exists)
            return;

        configuration.Vessel.Add(new LayerVisibilityItemConfig { Label = label, Layers = [layerPath] });
    }

    public LayerVisibilitySnapshot GetVisibility(RhinoDoc? document, IReadOnlyList<string> layerPaths)
    {
        // Paths that differ only in case collapse into one, so ["A", "a", "B"] gives a
        // RequestedCount of 2.
        var requestedPaths = layerPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var snapshot = new LayerVisibilitySnapshot { RequestedCount = requestedPaths.Length };
        // Without a document, RequestedCount is still set but nothing is counted as found or
        // visible.
        if (document == null) return snapshot;

        foreach (var layer in FindLayers(document, requestedPaths))
        {
            snapshot.FoundCount++;
            // Only ModelIsVisible is counted here; persistent visibility is ignored.
            if (layer.ModelIsVisible)
                snapshot.VisibleCount++;
        }
        return snapshot;
    }

    public LayerVisibilityResult SetVisibility(RhinoDoc? document, IReadOnlyList<string> layerPaths, bool visible)
    {
        var result = new LayerVisibilityResult();
        // Unlike GetVisibility, a missing document is an error here.
        if (document == null) throw new InvalidOperationException("No document is available.");

        var requestedPaths = layerPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // A layer is selected when either its current or its persistent model visibility differs
        // from the target, so a layer that is already fully in the target state is left alone.
        var layers = FindLayers(document, requestedPaths)
            .Where(layer => layer.ModelIsVisible != visible || layer.ModelPersistentVisibility != visible)
            .ToList();
        // When nothing needs changing, no undo record is opened and no redraw happens.
        if (layers.Count == 0) return result;

        var undoRecord = document.BeginUndoRecord(visible ? "Show model layers" : "Hide model layers");
        try
        {
            foreach (var layer in layers)
            {
                using var editableLayer = document.Layers[layer.Index];
                editableLayer.EnsurePrivateCopy();
                editableLayer.ModelIsVisible = visible;
                editableLayer.ModelPersistentVisibility = visible;
                // The edited copy is written back at the same index with quiet set to true; a
                // false return is counted as a failure and the loop continues with the next layer.
                if (document.Layers.Modify(editableLayer, layer.Index, true))
                    result.UpdatedCount++;
                else
                    result.FailedCount++;
            }
        }
        finally
        {
            // A record number of 0 means no undo record was opened. The finally block closes the
            // record and redraws even when a modification throws.
            if (undoRecord != 0) document.EndUndoRecord(undoRecord);
            document.Views.Redraw();
        }

        return result;
    }

    /// <summary>
    /// Lazy iterator: each path is resolved by full path only when the caller enumerates it.
    /// </summary>
    private static IEnumerable<Layer> FindLayers(RhinoDoc document, IReadOnlyList<string> paths)
    {
        foreach (var path in paths)
        {
            var layer = LayerUtils.FindLayerByFullPath(document, path);
            if (layer != null && !layer.IsDeleted) yield return layer;
        }
    }

    public IDisposable Watch(RhinoDoc? document, Action onChanged)
    {
        return new Subscription(document, onChanged);
    }

    /// <summary>
    /// LayerTableEvent is static and fires for every document, so events are filtered by the
    /// document's runtime serial number. An event only sets _pending, and the callback runs on the
    /// next Idle event, so a burst of layer edits produces one call.
    /// </summary>
    private sealed class Subscription : IDisposable
    {
        private readonly uint? _documentSerialNumber;
        private readonly Action _onChanged;
        private bool _pending;
        private bool _disposed;

        public Subscription(RhinoDoc? document, Action onChanged)
        {
            _documentSerialNumber = document?.RuntimeSerialNumber;
            _onChanged = onChanged;
            if (document == null) return;

            RhinoDoc.LayerTableEvent += OnLayersChanged;
            RhinoApp.Idle += OnIdle;
        }

        private void OnLayersChanged(object? sender, global::Rhino.DocObjects.Tables.LayerTableEventArgs e)
        {
            // The serial number is compared because other open documents raise the same event.
            if (!_disposed && e.Document.RuntimeSerialNumber == _documentSerialNumber) _pending = true;
        }

        private void OnIdle(object? sender, EventArgs e)
        {
            if (_disposed || !_pending) return;
            // The flag is cleared before the callback runs, so a layer change made by the callback
            // schedules another call.
            _pending = false;
            _onChanged();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Without a document no handlers were attached, so there is nothing to detach.
            if (!_documentSerialNumber.HasValue) return;
            RhinoDoc.LayerTableEvent -= OnLayersChanged;
            RhinoApp.Idle -= OnIdle;
            _pending = false;
        }
    }
}
