/*
 * Reads and writes project-level settings kept as document key/value text, and manages the layers
 * that colour cargo by port or reference. Each setter trims its input, writes through
 * DocumentUtils and then reads the stored value back, returning true only when it matches exactly
 * under ordinal comparison. Port colours live on child layers under one of three roots,
 * "Cargo::POL", "Cargo::POD" or "Cargo::Ref", chosen from the ColorBy value. ApplyCargoColorBy
 * shows only the active root and moves each cargo onto the child layer named after its port or
 * reference, creating that layer when it is missing.
 */
using System.Drawing;
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.ProjectSettingDto;
using NorvoDex.Core.Dto.UserSettingDto;
using NorvoDex.Core.Models.Cargo;
using NorvoDex.Core.Service.Cargo;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Service;

public sealed class ProjectSettingService : IProjectSettingService
{
    /// <summary>
    /// Every stored value is trimmed on read, so surrounding spaces written by other code are not
    /// shown to callers.
    /// </summary>
    public ProjectInfo GetProjectInfo(RhinoDoc doc)
    {
        return new ProjectInfo
        {
            Project = DocumentUtils.GetDocumentKeyValue(doc, "Custom_Project").Trim(),
            Remarks = DocumentUtils.GetDocumentKeyValue(doc, "Custom_Remarks").Trim(),
            PlanName = DocumentUtils.GetDocumentKeyValue(doc, "Custom_PlanName").Trim(),
            Status = DocumentUtils.GetDocumentKeyValue(doc, "Custom_Status").Trim(),
            Revision = DocumentUtils.GetDocumentKeyValue(doc, "Custom_Revision").Trim(),
        };
    }

    /// <summary>
    /// A null info throws inside the try and is reported as false. Nulls in its fields become empty
    /// strings, so the method can clear a stored value.
    /// </summary>
    public bool SetProjectInfo(RhinoDoc doc, ProjectInfo info)
    {
        if (doc is null) return false;

        try
        {
            var settings = new Dictionary<string, string>
            {
                ["Custom_Project"] = info.Project?.Trim() ?? string.Empty,
                ["Custom_Remarks"] = info.Remarks?.Trim() ?? string.Empty,
                ["Custom_PlanName"] = info.PlanName?.Trim() ?? string.Empty,
                ["Custom_Status"] = info.Status?.Trim() ?? string.Empty,
                ["Custom_Revision"] = info.Revision?.Trim() ?? string.Empty,
            };

            foreach (var pair in settings)
            {
                // Only keys whose stored text differs are written, and a change of letter case
                // alone counts as a difference because the comparison is ordinal.
                if (!string.Equals(DocumentUtils.GetDocumentKeyValue(doc, pair.Key), pair.Value, StringComparison.Ordinal))
                {
                    DocumentUtils.SetPairKeyValue(doc, pair.Key, pair.Value);
                }
            }

            // The stored values are read back so the result reflects what the document now holds,
            // not just that no exception occurred.
            return settings.All(pair => string.Equals(
                DocumentUtils.GetDocumentKeyValue(doc, pair.Key),
                pair.Value,
                StringComparison.Ordinal));
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to save project info to the document.", ex, showInRhino: true);
            return false;
        }
    }

    public UserProfileInfo GetUserProfile(RhinoDoc doc)
    {
        if (doc is null)
            return new UserProfileInfo();

        return new UserProfileInfo
        {
            Name = DocumentUtils.GetDocumentKeyValue(doc, "Custom_Planner").Trim(),
            JobId = DocumentUtils.GetDocumentKeyValue(doc, "Custom_JobId").Trim(),
        };
    }

    /// <summary>
    /// If both stored values already equal the trimmed input the method returns true without
    /// writing. Otherwise both keys are written together, even when only one differs.
    /// </summary>
    public bool SetUserProfile(RhinoDoc doc, UserProfileInfo profile)
    {
        if (doc is null) return false;

        try
        {
            var name = profile.Name?.Trim() ?? string.Empty;
            var jobId = profile.JobId?.Trim() ?? string.Empty;

            if (string.Equals(DocumentUtils.GetDocumentKeyValue(doc, "Custom_Planner"), name, StringComparison.Ordinal)
                && string.Equals(DocumentUtils.GetDocumentKeyValue(doc, "Custom_JobId"), jobId, StringComparison.Ordinal))
            {
                return true;
            }

            DocumentUtils.SetPairKeyValue(doc, "Custom_Planner", name);
            DocumentUtils.SetPairKeyValue(doc, "Custom_JobId", jobId);

            return string.Equals(DocumentUtils.GetDocumentKeyValue(doc, "Custom_Planner"), name, StringComparison.Ordinal)
                && string.Equals(DocumentUtils.GetDocumentKeyValue(doc, "Custom_JobId"), jobId, StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to save the user profile to the document.", ex, showInRhino: true);
            return false;
        }
    }

    public CargoLabelField GetCargoLabelFields(RhinoDoc doc)
    {
        // Without a document the label shows the item only.
        if (doc is null) return CargoLabelField.Item;

        return CargoLabelFieldSettingSerialization.Deserialize(
            DocumentUtils.GetDocumentKeyValue(doc, "Custom_CargoLabelFields"));
    }

    /// <summary>
    /// The label flags are stored in their serialized text form, and success means the read-back
    /// text is identical to that text.
    /// </summary>
    public bool SetCargoLabelFields(RhinoDoc doc, CargoLabelField fields)
    {
        if (doc is null) return false;

        try
        {
            var serialized = CargoLabelFieldSettingSerialization.Serialize(fields);
            DocumentUtils.SetPairKeyValue(doc, "Custom_CargoLabelFields", serialized);
            return string.Equals(
                DocumentUtils.GetDocumentKeyValue(doc, "Custom_CargoLabelFields"),
                serialized,
                StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to save cargo label project setting.", ex, showInRhino: true);
            return false;
        }
    }

    /// <summary>
    /// Names are cleaned before lookup: blanks and "All" are removed, duplicates are dropped
    /// ignoring case, and the rest is sorted. For example, "b", "A", "a", " " and "All" give "A"
    /// and then "b". A port with no layer still gets an entry carrying only its name, with its
    /// colour fields left at their defaults.
    /// </summary>
    public IReadOnlyList<PortColorInfo> GetListPortsColor(
        RhinoDoc doc,
        ColorBy colorBy,
        IEnumerable<string> portNames)
    {
        var rootPath = ResolveRootLayerPath(colorBy);
        if (doc is null || rootPath is null)
            return Array.Empty<PortColorInfo>();

        var results = new List<PortColorInfo>();
        foreach (var name in portNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Where(n => !string.Equals(n, "All", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            // Port layers are direct children of the root, for example "Cargo::POD::PortA" for
            // ColorBy.Pod.
            var layer = LayerUtils.FindLayerByFullPath(doc, rootPath + "::" + name, out _);
            if (layer is null)
            {
                results.Add(new PortColorInfo { Name = name });
                continue;
            }
            var c = layer.Color;
            results.Add(new PortColorInfo { Name = name, Red = c.R, Green = c.G, Blue = c.B });
        }
        return results;
    }

    /// <summary>
    /// Unlike ApplyCargoColorBy, this never creates a layer, so it returns false for a port that
    /// has no layer yet.
    /// </summary>
    public bool UpdatePortColor(RhinoDoc doc, ColorBy colorBy, string portName, byte red, byte green, byte blue)
    {
        var rootPath = ResolveRootLayerPath(colorBy);
        if (doc is null || rootPath is null || string.IsNullOrWhiteSpace(portName))
            return false;

        var layer = LayerUtils.FindLayerByFullPath(doc, rootPath + "::" + portName, out _);
        if (layer is null)
            return false;

        // The colour is set on the layer object and then handed to Layers.Modify, which is what
        // changes the layer in the document.
        layer.Color = Color.FromArgb(red, green, blue);
        if (!doc.Layers.Modify(layer, layer.Index, quiet: true))
            return false;

        doc.Views.Redraw();
        return true;
    }

    public void ApplyCargoColorBy(RhinoDoc doc, IReadOnlyList<SpecialCargo> cargos, ColorBy colorBy)
    {
        // Root visibility is set before the root path is resolved, so the three root layers are
        // updated even when the method returns early after that point.
        if (doc is null || cargos is null || colorBy == ColorBy.Undefined) return;

        SetRootLayerState(doc, colorBy);

        var rootPath = ResolveRootLayerPath(colorBy);
        if (rootPath is null) return;

        var rootLayer = LayerUtils.FindLayerByFullPath(doc, rootPath, out _);
        if (rootLayer is null)
        {
            Logger.Error("ApplyCargoColorBy: root layer not found: " + rootPath, showInRhino: true);
            return;
        }

        var moved = 0;
        var skipped = 0;

        foreach (var cargo in cargos)
        {
            var obj = doc.Objects.FindId(cargo.Id);
            if (obj is null) { skipped++; continue; }

            var portName = GetPortName(cargo, colorBy);
            if (string.IsNullOrWhiteSpace(portName)) { skipped++; continue; }

            // The child layer is created on demand, so a new port name gets its own layer the
            // first time cargo uses it.
            var targetLayer = LayerUtils.FindLayerByFullPath(doc, rootLayer.FullPath + "::" + portName, createIfMissing: true);
            if (targetLayer is null) { skipped++; continue; }

            // Cargo already on its target layer is counted as neither moved nor skipped.
            if (obj.Attributes.LayerIndex == targetLayer.Index) continue;

            // The layer change is made on a copy of the attributes and passed to ModifyAttributes,
            // which applies it to the object in the document.
            var newAttributes = obj.Attributes.Duplicate();
            newAttributes.LayerIndex = targetLayer.Index;

            if (doc.Objects.ModifyAttributes(obj, newAttributes, quiet: true))
                moved++;
            else
                skipped++;
        }

        doc.Views.Redraw();
        Logger.Info($"ApplyColorBy={colorBy}, moved={moved}, skipped={skipped}", showInRhino: true);
    }

    private static string? ResolveRootLayerPath(ColorBy colorBy) => colorBy switch
    {
        ColorBy.Pol => "Cargo::POL",
        ColorBy.Pod => "Cargo::POD",
        ColorBy.Reference => "Cargo::Ref",
        _ => null
    };

    private static string? GetPortName(SpecialCargo cargo, ColorBy colorBy) => colorBy switch
    {
        ColorBy.Pol => cargo.PortOfLoading?.Name,
        ColorBy.Pod => cargo.PortOfDestination?.Name,
        ColorBy.Reference => cargo.Reference,
        _ => null
    };

    /// <summary>
    /// Exactly one of the three roots ends up visible, namely the one matching the active mode, and
    /// all three are unlocked. Any other mode hides all three.
    /// </summary>
    private static void SetRootLayerState(RhinoDoc doc, ColorBy active)
    {
        var polLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::POL", out _);
        var podLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::POD", out _);
        var refLayer = LayerUtils.FindLayerByFullPath(doc, "Cargo::Ref", out _);

        LayerUtils.ApplyLayerAttributes(doc, polLayer, isVisible: active == ColorBy.Pol, isLock: false);
        LayerUtils.ApplyLayerAttributes(doc, podLayer, isVisible: active == ColorBy.Pod, isLock: false);
        LayerUtils.ApplyLayerAttributes(doc, refLayer, isVisible: active == ColorBy.Reference, isLock: false);
    }
}
