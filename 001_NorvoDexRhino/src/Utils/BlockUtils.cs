/*
 * Finds, names, measures and imports Rhino block definitions. TryResolveLinkedBlockDefinition
 * looks a block up by name, then locates its file through FileUtils and falls back to
 * ImportLinkedBlockDefinition. That method reuses a live definition already linked to the same
 * file, or else adds a new definition, links it to the file and loads the file's geometry.
 * GetOriginalLocation goes the other way, reading a source file path back from a placed instance's
 * nested block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorvoDex.Rhino.Utils.CargoUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils;

public static class BlockUtils
{
    /// <summary>
    /// Returns true whenever Find yields a definition, deleted or not, so callers needing a live
    /// one must also test IsDeleted; a null doc or blank name gives false.
    /// </summary>
    public static bool FindDefinitionByName(RhinoDoc doc, string definitionName, out InstanceDefinition? definition)
    {
        definition = null;
        if (doc == null || string.IsNullOrWhiteSpace(definitionName))
            return false;

        definition = doc.InstanceDefinitions.Find(definitionName);
        if (definition is { IsDeleted: false })
            return true;

        return definition != null;
    }

    public static bool TryResolveLinkedBlockDefinition(
        this RhinoDoc doc,
        string? folder,
        string blockName,
        string fileName,
        int layerIndex,
        out InstanceDefinition? definition,
        out string? error)
    {
        definition = null;
        error = null;

        if (FindDefinitionByName(doc, blockName, out definition) &&
            definition is { IsDeleted: false })
            return true;

        if (!FileUtils.TryFindFilePath(fileName, out var linkedPath, folder))
        {
            error = $"Could not locate linked block file '{fileName}'.";
            return false;
        }

        // generateUniqueName is false, so a new definition takes blockName itself; an existing
        // definition linked to the same file is returned even under another name.
        var result = ImportLinkedBlockDefinition(
            doc,
            blockName,
            linkedPath,
            layerIndex,
            generateUniqueName: false);

        if (result.success)
        {
            definition = result.definition;
            return true;
        }

        error = result.failureReason;
        return false;
    }

    /// <summary>
    /// Each suffix is appended to the already suffixed name: if Crate and Crate_1 exist, Crate
    /// becomes Crate_1 and then Crate_1_2, which is returned. A null or empty name throws
    /// ArgumentNullException.
    /// </summary>
    public static string GetUniqueBlockName(RhinoDoc doc, string? name)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));

        var index = 1;
        while (doc.InstanceDefinitions.Find(name) is not null)
        {
            name = $"{name}_{index}";
            index++;
        }

        return name;
    }

    /// <summary>
    /// Boxes are taken with the identity transform, so the result is in the definition's own
    /// coordinates; text is skipped by default and invalid boxes are ignored.
    /// </summary>
    public static BoundingBox GetBoundingBoxBlockDefinition(InstanceDefinition definition, bool isSkipText = true)
    {
        var result = BoundingBox.Empty;
        var objects = definition.GetObjects() ?? Array.Empty<RhinoObject>();
        foreach (var ro in objects)
        {
            var box = RhinoObjectUtils.GetBoundingBoxInTargetCoordinates(ro, Transform.Identity, isSkipText, false);
            if (box.IsValid)
                result.Union(box);
        }

        return result;
    }

    /// <summary>
    /// Returns the full path of the source archive (the .3dm file) of the first nested block inside the definition of the given instance object.
    /// </summary>
    public static string? GetOriginalLocation(RhinoDoc? doc, Guid rhinoObId)
    {
        if (doc is null || rhinoObId == Guid.Empty)
            return null;

        var instance = doc.Objects.FindId(rhinoObId) as InstanceObject;
        var definition = instance?.InstanceDefinition;
        if (definition is null)
            return null;

        string? sourceArchive = null;
        var innerObjects = definition.GetObjects();
        if (innerObjects is not null)
        {
            foreach (var rhinoObject in innerObjects)
            {
                if (rhinoObject is not InstanceObject nested)
                    continue;

                if (rhinoObject.ObjectType != ObjectType.InstanceReference)
                    continue;

                // Nested instances named Cargo Cog in any case are passed over; the first other
                // nested instance supplies its definition's SourceArchive and ends the search.
                if (!string.Equals(rhinoObject.Attributes?.Name, "Cargo Cog", StringComparison.OrdinalIgnoreCase))
                {
                    sourceArchive = nested.InstanceDefinition?.SourceArchive;
                    break;
                }
            }
        }

        if (string.IsNullOrWhiteSpace(sourceArchive))
            return null;

        // If GetFullPath rejects the stored path, the raw archive string is returned instead.
        try
        {
            return Path.GetFullPath(sourceArchive);
        }
        catch
        {
            return sourceArchive;
        }
    }


    /// <summary>
    /// Failures come back in the tuple with a reason rather than as exceptions; created is true
    /// only when a new definition was added.
    /// </summary>
    public static (
        bool success,
        InstanceDefinition? definition,
        bool created,
        string? failureReason
    ) ImportLinkedBlockDefinition(
        RhinoDoc doc,
        string blockName,
        string blockSourcePath,
        int layerIndex,
        bool generateUniqueName = true)
    {
        if (doc is null)
            return (false, null, false, "Document is not available.");

        if (string.IsNullOrWhiteSpace(blockSourcePath))
            return (false, null, false, "Block source path is empty.");

        try
        {
            var absolutePath = Path.GetFullPath(blockSourcePath);

            // Any live definition whose SourceArchive resolves to the same absolute path, compared
            // case-insensitively, is reused with created false.
            var existing = doc.InstanceDefinitions
                .GetList(true)
                .FirstOrDefault(def =>
                    def != null &&
                    !def.IsDeleted &&
                    !string.IsNullOrWhiteSpace(def.SourceArchive) &&
                    string.Equals(
                        Path.GetFullPath(def.SourceArchive),
                        absolutePath,
                        StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                Logger.Debug($"Found existing block ready to use {absolutePath}");
                return (true, existing, false, null);
            }

            var safeName = blockName;
            if (generateUniqueName)
            {
                safeName = GetUniqueBlockName(doc, blockName);
            }

            // Add is given a single origin point as initial geometry, with attributes built for it
            // on layerIndex.
            var geometry = new List<GeometryBase>
            {
                new Point(Point3d.Origin)
            };

            var attributes = CargoAttributesUtils
                .BuildDefinitionAttributes(geometry, layerIndex)
                .ToList();

            var defIndex = doc.InstanceDefinitions.Add(
                safeName,
                string.Empty,
                Point3d.Origin,
                geometry,
                attributes);

            if (defIndex < 0)
                return (false, null, false, "Failed to create linked block definition.");

            var fileReference = FileReference.CreateFromFullPath(absolutePath);
            // On failure the just-added definition is deleted, so no unlinked block named safeName
            // is left behind.
            if (!doc.InstanceDefinitions.ModifySourceArchive(defIndex, fileReference, InstanceDefinitionUpdateType.Linked, true))
            {
                doc.InstanceDefinitions.Delete(defIndex, true, true);
                return (false, null, false, "Failed to mark block as linked and embedded.");
            }

            // Reads the linked file's geometry into the definition; failure again deletes it.
            if (!doc.InstanceDefinitions.UpdateLinkedInstanceDefinition(defIndex, absolutePath, true, true))
            {
                doc.InstanceDefinitions.Delete(defIndex, true, true);
                return (false, null, false, "Failed to load geometry from linked block file.");
            }

            var definition = doc.InstanceDefinitions[defIndex];

            if (definition is null || definition.IsDeleted)
                return (false, null, false, "Linked block definition was created but cannot be resolved.");

            if (definition.LayerStyle != InstanceDefinitionLayerStyle.Active)
                definition.LayerStyle = InstanceDefinitionLayerStyle.Active;

            return (true, definition, true, null);
        }
        catch (Exception ex)
        {
            Logger.Error("Prepare linked block definition failed.", ex);
            return (false, null, false, ex.Message);
        }
    }
}
