/*
 * Finds block instances that carry every cover key and turns each one into a Cover record. Each
 * instance's "Name" user string is resolved to a cover type and filtered by the requested type.
 * The record gets the instance's world centre of gravity and an onboard check against the vessel's
 * min and max coordinates. Instances that fail to resolve, do not match the filter or have no
 * centre of gravity are skipped without any error.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Models;
using NorvoDex.Core.Service.Cover;
using NorvoDex.Rhino.Service.Abstraction;
using NorvoDex.Rhino.Utils;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.Geometry;
using System.Collections.Generic;

namespace NorvoDex.Rhino.Service;

public sealed class CoverService : ICoverService
{
    public IReadOnlyList<Cover> LoadCovers(RhinoDoc doc, CoverType requestCoverType)
    {
        var coverInstances = BlockSelectionUtils.FindBlockMatchAllKeys(
            doc,
            BlockSelectionUtils.CoverKeys,
            SearchScope.InstanceOnly
        );

        // Returning early here skips the vessel extent lookup when there is nothing to test.
        if (coverInstances.Count == 0)
            return System.Array.Empty<Cover>();

        // The vessel extents are computed once and shared by every onboard check in the loop.
        DocumentUtils.GetVesselMinMaxPointCoordinate(doc, out var minPoint, out var maxPoint);

        var results = new List<Cover>(coverInstances.Count);
        // Reused across iterations; a failed resolve skips that instance.
        var rawCoverType = string.Empty;
        var resolvedCoverType = default(CoverType);
        foreach (var inst in coverInstances)
        {
            rawCoverType = inst.GetString("Name");

            if (!CoverTypeResolver.TryResolve(
                rawCoverType,
                out resolvedCoverType))
                continue;

            // CoverType.All acts as a wildcard and returns covers of every resolved type.
            if (requestCoverType != CoverType.All &&
                resolvedCoverType != requestCoverType) continue;

            var cog = inst.GetWorldCog();
            // An instance whose centre of gravity is unset has no usable position, so it is left
            // out of the results.
            if (cog == Point3d.Unset)
                continue;

            results.Add(new Cover
            {
                Id = inst.Id,
                Items = rawCoverType,
                Weight = inst.GetDouble("Weight"),
                Capacity = inst.GetDouble("Capacity"),
                WorldCog = cog,
                CoverType = resolvedCoverType,
                Loaded = inst.ValidateObjectsOnboard(minPoint, maxPoint, cog)
            });
        }

        return results;
    }
}
