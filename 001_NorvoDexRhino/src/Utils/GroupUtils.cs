using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils;

/// <summary>
/// Rhino groups.
/// </summary>
public static class GroupUtils
{
    /// <summary>
    /// Find group index in Rhino doc by group name,
    /// if target group is not found then create it.
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="groupName"></param>
    /// <returns>Group index, or -1 when the name is empty.</returns>
    public static int GetOrCreateGroupIndex(RhinoDoc doc, string? groupName)
    {
        // Returns -1 for a blank name without creating a group.
        if (string.IsNullOrWhiteSpace(groupName))
        {
            return -1;
        }

        // Reuses a group whose name matches; a new group is added only when none is found.
        return doc.Groups.FindName(groupName)?.Index ?? doc.Groups.Add(groupName);
    }
}
