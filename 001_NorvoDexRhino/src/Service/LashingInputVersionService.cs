/*
 * Stores a list of named snapshots of lashing report input on a cargo block instance, serialized
 * as one user-text string under the key "LashingInputVersions". Each public method resolves the
 * instance by id, reads the whole list, changes it in memory and writes the whole list back
 * through PersistVersions, so every change is a full read-modify-write. A missing or deleted
 * instance yields an empty list, null or false rather than an exception. Stored text that fails to
 * parse is logged and treated as no versions, so the next save overwrites it.
 */
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Utils;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using Rhino;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Service;

public sealed class LashingInputVersionService : ILashingInputVersionService
{
    /// <summary>
    /// Loads all version entries for a Cargo instance.
    /// Returns an empty list when no versions are stored yet.
    /// </summary>
    public List<LashingInputVersion> LoadVersions(RhinoDoc doc, Guid cargoId)
    {
        // An empty id, an id that finds nothing and an object that is not a live block instance
        // all give the same empty list as an instance with no stored versions.
        if (!TryGetInstanceObject(doc, cargoId, out var instance) || instance is null)
            return new List<LashingInputVersion>();

        return LoadVersions(instance, cargoId);
    }

    /// <summary>Saves the current input as a new version and appends it.</summary>
    public LashingInputVersion? SaveAsNewVersion(RhinoDoc doc, Guid cargoId, LashingReportInput input, string name)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));
        if (!TryGetInstanceObject(doc, cargoId, out var instance) || instance is null)
            return null;

        var versions = LoadVersions(instance, cargoId);
        // One timestamp feeds both fields, so a new version starts with CreatedAt equal to
        // ModifiedAt.
        var now = DateTime.UtcNow;
        var version = new LashingInputVersion
        {
            Id = Guid.NewGuid(),
            Name = NormalizeName(name),
            CreatedAt = now,
            ModifiedAt = now,
            Input = input,
        };
        versions.Add(version);

        // If the attribute write fails, null is returned and the version built above is not kept
        // anywhere.
        if (!PersistVersions(doc, instance, versions))
            return null;

        return version;
    }

    /// <summary>Overwrites the input of an existing version.</summary>
    public bool OverwriteVersion(RhinoDoc doc, Guid cargoId, Guid versionId, LashingReportInput input)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));
        if (!TryGetInstanceObject(doc, cargoId, out var instance) || instance is null)
            return false;

        var versions = LoadVersions(instance, cargoId);
        // An unknown versionId returns false without writing anything.
        var version = versions.FirstOrDefault(v => v.Id == versionId);
        if (version is null) return false;

        // Only Input and ModifiedAt change; Id, Name and CreatedAt keep their saved values.
        version.Input = input;
        version.ModifiedAt = DateTime.UtcNow;

        return PersistVersions(doc, instance, versions);
    }

    /// <summary>Permanently removes a version entry from the Cargo instance.</summary>
    public bool DeleteVersion(RhinoDoc doc, Guid cargoId, Guid versionId)
    {
        if (!TryGetInstanceObject(doc, cargoId, out var instance) || instance is null)
            return false;

        var versions = LoadVersions(instance, cargoId);
        var version = versions.FirstOrDefault(v => v.Id == versionId);
        if (version is null) return false;

        versions.Remove(version);
        return PersistVersions(doc, instance, versions);
    }

    private static bool TryGetInstanceObject(RhinoDoc doc, Guid cargoId, out InstanceObject? instance)
    {
        instance = null;

        if (cargoId == Guid.Empty)
            return false;

        // Find can return any object type, so only a block instance that is not marked deleted
        // counts.
        if (doc.Objects.Find(cargoId) is not InstanceObject candidate || candidate.IsDeleted)
            return false;

        instance = candidate;
        return true;
    }

    private static List<LashingInputVersion> LoadVersions(InstanceObject instance, Guid cargoId)
    {
        var serialized = instance.Attributes.GetUserString("LashingInputVersions");
        if (string.IsNullOrWhiteSpace(serialized))
            return new List<LashingInputVersion>();

        try
        {
            return ObjectMapper.Deserialize<List<LashingInputVersion>>(serialized);
        }
        catch (Exception ex)
        {
            Logger.Warn(
                $"Failed to parse lashing versions for cargo {cargoId}: {ex.Message}.",
                showInRhino: true);
            return new List<LashingInputVersion>();
        }
    }

    private static bool PersistVersions(
        RhinoDoc doc,
        InstanceObject instance,
        List<LashingInputVersion> versions)
    {
        try
        {
            var serialized = ObjectMapper.Serialize(versions);
            // The change is made on a duplicate and handed to ModifyAttributes rather than by
            // editing the live attributes in place.
            var attributes = instance.Attributes.Duplicate();
            attributes.SetUserString("LashingInputVersions", serialized);
            return doc.Objects.ModifyAttributes(instance, attributes, quiet: true);
        }
        catch (Exception ex)
        {
            Logger.Error(
                $"Failed to persist lashing versions for cargo {instance.Id}.",
                ex: ex,
                showInRhino: true);
            return false;
        }
    }

    private static string NormalizeName(string name)
    {
        // Example: "  Draft " becomes "Draft", while null or "   " becomes "Version".
        var trimmed = name?.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? "Version" : trimmed;
    }
}
