/*
 * Finds block instances and other document objects by the user-string keys stored on their
 * attributes, and optionally by those keys' values, with preset key lists for cargo, cover, vessel
 * and crane data. The index-based searches ask the document for objects that carry one seed key
 * with any value. They then confirm the remaining keys or values in C# through HasAllKey or
 * MatchAllUserStrings. FindBlockMatchAnyKeys instead walks the document's instance objects one by
 * one. Keys that are null or whitespace are skipped throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using NorvoDex.Core.Constants;

namespace NorvoDex.Rhino.Utils.SelectionUtils;

public static class BlockSelectionUtils
{
    public static readonly List<string> CargoKeys = [
        "POL",
        "POD",
        "Ref"];

    public static readonly List<string> CoverKeys = [
        "Id",
        "Capacity"
    ];

    public static readonly List<string> AnyMassBlockKeys = [
        "POL",
        "POD",
        "Ref",
        "Id",
        "Capacity"
    ];

    public static readonly List<string> VesselKeys = [
        "gm",
        "list",
        "trim"];

    public static readonly List<string> CraneKeys = [
        "Id",
        "ComponentType"];

    public static IReadOnlyList<InstanceObject> FindBlockMatchAllKeys(
        this RhinoDoc doc,
        IReadOnlyCollection<string> keys,
        SearchScope scope = SearchScope.InstanceOnly)
    {
        if (doc == null)
            throw new System.ArgumentNullException(nameof(doc));

        if (keys == null || keys.Count == 0)
            return System.Array.Empty<InstanceObject>();

        // Pre-filter empty keys once at the boundary so the inner predicate (which runs
        // once per matched instance) doesn't re-check the same value.
        var filteredKeys = keys.Where(key => !string.IsNullOrWhiteSpace(key)).Distinct().ToList();
        if (filteredKeys.Count == 0)
            return System.Array.Empty<InstanceObject>();

        // Seed the query with the first key, then apply the full AND semantics in C#.
        const ObjectType objectFilter = ObjectType.InstanceReference;
        // For keys ["POL", " ", "POL", "POD"] the filtered list is ["POL", "POD"], and POL becomes
        // the seed.
        var seedKey = filteredKeys[0];
        // The arguments ask for any value ("*") of the seed key, with case-sensitive matching,
        // searching attribute user strings rather than geometry, and only among instance
        // references.
        var seeds = doc.Objects.FindByUserString(seedKey, "*", true, false, true, objectFilter);
        if (seeds == null || seeds.Length == 0)
            return System.Array.Empty<InstanceObject>();

        var confirmedMatches = new List<InstanceObject>(seeds.Length);

        foreach (var obj in seeds)
        {
            if (obj is not InstanceObject instanceObject)
                continue;

            bool matches = false;

            // Only InstanceOnly and Both enable the check. Any other scope leaves matches false,
            // so every seed is dropped and the result is empty.
            if (scope == SearchScope.InstanceOnly || scope == SearchScope.Both)
            {
                matches |= HasAllKey(instanceObject, filteredKeys);
            }

            if (matches)
                confirmedMatches.Add(instanceObject);
        }

        return confirmedMatches;
    }

    public static IEnumerable<InstanceObject> FindBlockMatchAnyKeys(
        RhinoDoc doc,
        IReadOnlyCollection<string> keys,
        SearchScope scope = SearchScope.InstanceOnly)
    {
        // The method is an iterator, so nothing runs, including this check, until the result is
        // enumerated, and each enumeration rescans the document.
        if (keys == null || keys.Count == 0) yield break;
        // Unlike FindBlockMatchAllKeys, this uses no user-string index and visits each instance
        // object that the document's object table enumerates.
        var objs = doc.Objects.OfType<InstanceObject>();
        foreach (var obj in objs)
        {
            bool matches = false;

            if (scope == SearchScope.InstanceOnly || scope == SearchScope.Both)
            {
                matches |= HasAnyKey(obj, keys);
            }

            if (matches)
                yield return obj;
        }
    }

    public static bool HasAnyKey(RhinoObject? obj, IReadOnlyCollection<string> keys)
    {
        if (obj?.Attributes == null) return false;
        foreach (var key in keys)
        {
            if (string.IsNullOrWhiteSpace(key)) continue;
            // GetUserString returning null is what marks a key as absent.
            if (obj.Attributes.GetUserString(key) != null)
                return true; // any key present
        }
        return false; // none of the requested keys exist on this object
    }

    public static bool HasAllKey(RhinoObject? obj, IReadOnlyCollection<string> keys)
    {
        if (obj?.Attributes == null) return false;
        foreach (var key in keys)
        {
            // Blank keys are ignored, so a list holding only blank keys lets any object with
            // attributes match.
            if (string.IsNullOrWhiteSpace(key)) continue;
            if (obj.Attributes.GetUserString(key) == null)
                return false; // key missing on this object
        }
        return true; // all requested keys exist on this object
    }

    private static bool MatchAllUserStrings(RhinoObject? obj, IReadOnlyDictionary<string, string> keyValMatches, bool caseSensitive = true)
    {
        if (obj?.Attributes == null)
            return false;

        // With no filters, any object with attributes matches.
        if (keyValMatches == null || keyValMatches.Count == 0)
            return true;

        var stringComparison = caseSensitive
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase;

        foreach (var kv in keyValMatches)
        {
            if (string.IsNullOrWhiteSpace(kv.Key))
                continue;

            var value = obj.Attributes.GetUserString(kv.Key);
            if (value == null)
                return false;

            // A null or "*" filter value only requires the key to exist; otherwise the values must
            // be equal. For {"Ref": "A1"}, an object with Ref "a1" passes only when caseSensitive
            // is false.
            if (kv.Value != null && kv.Value != "*" && !string.Equals(value, kv.Value, stringComparison))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Finds Rhino objects whose attributes match all supplied user-string key/value filters.
    /// </summary>
    public static IEnumerable<RhinoObject> FindByUserStrings(
        RhinoDoc doc,
        IReadOnlyDictionary<string, string> searchDictionary,
        bool caseSensitive = true,
        ObjectType objectType = ObjectType.AnyObject)
    {
        if (doc == null || searchDictionary == null || searchDictionary.Count == 0)
            return System.Array.Empty<RhinoObject>();

        // The seed key only narrows the candidates, and MatchAllUserStrings still checks every
        // entry, the seed included.
        var seedKey = FirstNonEmptyKey(searchDictionary.Keys);
        if (seedKey == null)
            return System.Array.Empty<RhinoObject>();

        return FilterByUserStringIndex(doc, seedKey, obj => MatchAllUserStrings(obj, searchDictionary, caseSensitive), objectType);
    }

    /// <summary>
    /// Finds Rhino objects that contain all supplied user-string keys.
    /// </summary>
    public static IEnumerable<RhinoObject> FindByUserStringKeys(RhinoDoc doc, IReadOnlyCollection<string> keys, ObjectType objectType = ObjectType.AnyObject)
    {
        if (doc == null || keys == null || keys.Count == 0)
            return System.Array.Empty<RhinoObject>();

        var seedKey = FirstNonEmptyKey(keys);
        if (seedKey == null)
            return System.Array.Empty<RhinoObject>();

        // HasAllKey receives the unfiltered keys, but it skips blank ones itself.
        return FilterByUserStringIndex(doc, seedKey, obj => HasAllKey(obj, keys), objectType);
    }

    private static IEnumerable<RhinoObject> FilterByUserStringIndex(RhinoDoc doc, string seedKey, System.Func<RhinoObject, bool> predicate, ObjectType objectType = ObjectType.AnyObject)
    {
        // This is the same index query as in FindBlockMatchAllKeys, with the object type supplied
        // by the caller.
        var seeds = doc.Objects.FindByUserString(seedKey, "*", true, false, true, objectType);
        if (seeds == null || seeds.Length == 0)
            return System.Array.Empty<RhinoObject>();

        // Where is lazy, so the deleted-object check and the predicate run when the caller
        // enumerates, not when this method returns.
        return seeds.Where(obj => obj != null && !obj.IsDeleted && predicate(obj));
    }

    private static string? FirstNonEmptyKey(IEnumerable<string> keys)
    {
        // Takes the first usable key in the collection's enumeration order, or null when every key
        // is blank.
        return keys.FirstOrDefault(key => !string.IsNullOrWhiteSpace(key));
    }
}
