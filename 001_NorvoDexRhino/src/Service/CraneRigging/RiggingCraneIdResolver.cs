using System.Collections.Generic;
using System.Linq;
using NorvoDex.Rhino.Utils;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Service.CraneRigging
{
    /// <summary>
    /// Resolves one active crane from a cargo's rigging parts. Every part
    /// must carry a valid crane id, and tandem rigging may reference at most
    /// two distinct cranes.
    /// </summary>
    internal static class RiggingCraneIdResolver
    {
        public static bool TryResolveActiveCraneId(
            IReadOnlyList<RhinoObject> riggingParts,
            out int activeCraneId,
            out string error)
        {
            activeCraneId = 0;
            error = string.Empty;

            var craneIds = riggingParts
                .Select(part => RhinoObjectUtils.GetInt(part, "RiggingCraneId", int.MinValue))
                .ToList();

            // The fallback int.MinValue marks a missing or unreadable id; it and any id of zero or
            // below fail the whole set.
            if (craneIds.Any(id => id <= 0))
            {
                error = "Could not determine the crane from every rigging part.";
                return false;
            }

            var distinctCraneIds = craneIds.Distinct().OrderBy(id => id).ToList();
            // Only an empty rigging list reaches this branch, because a non-empty list with valid
            // ids always yields at least one id.
            if (distinctCraneIds.Count == 0)
            {
                error = "Could not determine the crane from the rigging parts.";
                return false;
            }

            if (distinctCraneIds.Count > 2)
            {
                error = "Rigging references more than two cranes.";
                return false;
            }

            // In tandem the lowest crane id is always the active one, so the choice does not
            // depend on part order.
            activeCraneId = distinctCraneIds[0];
            return true;
        }
    }
}
