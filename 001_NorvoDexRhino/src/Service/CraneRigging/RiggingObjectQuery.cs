/*
 * Finds the crane rigging parts tied to one cargo by matching two user strings on any object type:
 * the rigging source tag and the cargo id in Guid's default string form, which must match how the
 * id was stored.
 */
using System;
using System.Collections.Generic;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.DocObjects;

namespace NorvoDex.Rhino.Service.CraneRigging
{
    /// <summary>
    /// Finds every crane rigging part linked to a cargo.
    /// </summary>
    internal static class RiggingObjectQuery
    {
        public static IEnumerable<RhinoObject> FindByCargoId(RhinoDoc doc, Guid cargoId)
        {
            var criteria = new Dictionary<string, string>
            {
                ["EllarixRiggingSource"] = "CraneRigging",
                ["RiggingCargoId"] = cargoId.ToString()
            };

            return BlockSelectionUtils.FindByUserStrings(
                doc,
                criteria,
                objectType: ObjectType.AnyObject);
        }
    }
}
