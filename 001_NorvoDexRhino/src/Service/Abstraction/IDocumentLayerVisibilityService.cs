using System;
using System.Collections.Generic;
using NorvoDex.Core.Config;
using NorvoDex.Core.Dto.LayerManagement;
using Rhino;

namespace NorvoDex.Rhino.Service.Abstraction;

/// <summary>
/// Coordinates layer-visibility snapshots and layer visibility changes for a document.
/// </summary>
public interface IDocumentLayerVisibilityService
{
    /// <summary>
    /// Returns the layer-visibility configuration for the document.
    /// </summary>
    LayerManagementConfig GetConfiguration(RhinoDoc document);

    /// <summary>
    /// Reads the current visibility of each requested layer path and returns a snapshot.
    /// </summary>
    LayerVisibilitySnapshot GetVisibility(
        RhinoDoc document,
        IReadOnlyList<string> layerPaths);

    /// <summary>
    /// Applies the visible flag to each requested layer path in the document layer table.
    /// </summary>
    LayerVisibilityResult SetVisibility(
        RhinoDoc document,
        IReadOnlyList<string> layerPaths,
        bool visible);

    /// <summary>
    /// Subscribes to layer changes for the given document and invokes the callback.
    /// Disposing the returned <see cref="IDisposable"/> removes the subscription.
    /// </summary>
    IDisposable Watch(RhinoDoc document, Action onChanged);
}
