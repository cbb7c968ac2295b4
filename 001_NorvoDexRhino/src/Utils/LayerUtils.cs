/*
 * Finds Rhino layers by "::"-separated full path and can create any missing layers along it. The
 * second FindLayerByFullPath rebuilds the path one segment at a time, reusing layers that exist
 * and adding the rest as children of the previous one. It can give a newly created leaf a random
 * colour from CreateRandomLayerColor. ApplyLayerAttributes sets visibility and lock, writing to
 * the document only if something changed.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Utils;

public static class LayerUtils
{
    /// <summary>
    /// One shared generator, locked on use because Random is not thread-safe.
    /// </summary>
    private static readonly Random RandomRng = new();

    private static Color CreateRandomLayerColor()
    {
        lock (RandomRng)
        {
            // The upper bound of Next is exclusive, so each channel is 40..255 and no colour is
            // near black.
            return Color.FromArgb(RandomRng.Next(40, 256), RandomRng.Next(40, 256), RandomRng.Next(40, 256));
        }
    }

    public static Layer? FindLayerByFullPath(RhinoDoc doc, string? fullPath, out int index)
    {
        if (doc == null || string.IsNullOrWhiteSpace(fullPath))
        {
            Logger.Error("Doc or Layer name is null/empty.");
            index = -1;
            return null;
        }

        // Not found gives -1, returned both as the out index and as a null layer.
        index = doc.Layers.FindByFullPath(fullPath, -1);

        return index < 0 ? null : doc.Layers[index];
    }

    /// <summary>
    /// Finds a layer by its full path string, e.g. "Imported::Plates::Plate 1234",
    /// optionally creating missing parent and leaf layers in the current document.
    /// Intermediate "::" segments are always layer groups; only the final segment is the queried layer.
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="fullLayerName"></param>
    /// <param name="createIfMissing"></param>
    /// <returns>Layer</returns>
    public static Layer? FindLayerByFullPath(
        this RhinoDoc doc,
        string? fullLayerName,
        bool createIfMissing = false,
        bool assignColor = false
    )
    {
        if (doc == null || string.IsNullOrWhiteSpace(fullLayerName))
        {
            Logger.Error("Doc or Layer name is null/empty.");
            return null;
        }

        // The whole path is trimmed before the first lookup; individual segments are trimmed
        // later.
        fullLayerName = fullLayerName.Trim();

        var index = doc.Layers.FindByFullPath(fullLayerName, -1);
        if (index >= 0)
        {
            return doc.Layers[index];
        }
        if (!createIfMissing)
        {
            return null;
        }

        // Blank segments are dropped, so "A:: ::B" yields A and B and the path is rebuilt as
        // "A::B".
        var segments = fullLayerName
            .Split(["::"], StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToArray();

        if (segments.Length == 0)
        {
            return null;
        }

        Layer? parent = null;
        var pathBuilder = new StringBuilder(fullLayerName.Length);

        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i];

            if (i > 0)
            {
                pathBuilder.Append("::");
            }
            pathBuilder.Append(segment);
            var currentFullPath = pathBuilder.ToString();

            // Each prefix is looked up by full path so existing branches are reused rather than
            // duplicated.
            index = doc.Layers.FindByFullPath(currentFullPath, -1);

            if (index >= 0)
            {
                parent = doc.Layers[index];
                continue;
            }

            var layer = new Layer
            {
                Name = segment,
                IsVisible = true,
                IsLocked = false,
            };

            if (parent != null)
            {
                layer.ParentLayerId = parent.Id;
            }

            // Only the leaf gets a colour, and only when it is created here; a leaf that already
            // existed was returned by the first lookup unchanged.
            if (assignColor && i == segments.Length - 1)
            {
                layer.Color = CreateRandomLayerColor();
            }

            index = doc.Layers.Add(layer);
            // On failure this returns null, but layers already created for earlier segments stay
            // in the document.
            if (index < 0)
            {
                Logger.Error($"Failed to create layer '{currentFullPath}'.");
                return null;
            }

            parent = doc.Layers[index];
        }

        // After the loop, parent holds the leaf layer.
        return parent;
    }

    public static void ApplyLayerAttributes(
        RhinoDoc doc,
        Layer layer,
        bool isVisible = true,
        bool isLock = false
    )
    {
        if (doc == null || layer == null)
        {
            return;
        }

        var hasUpdate = false;
        if (layer.IsVisible != isVisible)
        {
            layer.IsVisible = isVisible;
            hasUpdate = true;
        }

        if (layer.IsLocked != isLock)
        {
            layer.IsLocked = isLock;
            hasUpdate = true;
        }

        // Modify is called only when a value actually changed.
        if (hasUpdate)
        {
            doc.Layers.Modify(layer, layer.Index, true);
        }
    }
}
