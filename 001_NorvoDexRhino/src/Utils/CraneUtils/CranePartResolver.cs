/*
 * Collects crane parts from the document. It scans for block instances carrying all crane keys and
 * reads each one's crane id and component type. The resulting parts are grouped by crane id
 * together with their object ids. Instances without a positive id or a usable type are dropped
 * without logging. Passing targetCraneId limits the result to at most one group.
 */
using NorvoDex.Core.Constants;
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Rhino.Utils.SelectionUtils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Utils.CraneUtils
{
    internal static class CranePartResolver
    {
        /// <summary>
        /// Loads all instance blocks that have crane keys and groups them by their machine Id.
        /// </summary>
        public static Dictionary<int, List<CranePartInfo>> LoadPartsById(RhinoDoc doc, int? targetCraneId = null)
        {
            // Only instances that carry every one of the crane keys are considered.
            var matches = BlockSelectionUtils.FindBlockMatchAllKeys(doc, BlockSelectionUtils.CraneKeys);
            var partsById = new Dictionary<int, List<CranePartInfo>>();
            foreach (var instance in matches)
            {
                if (!TryResolveCranePartInfo(instance, out var part))
                    continue;

                if (targetCraneId.HasValue && part.CraneId != targetCraneId.Value)
                    continue;

                // A crane's list is created when its first part is found, so parts within a list
                // keep scan order.
                if (!partsById.TryGetValue(part.CraneId, out var parts))
                {
                    parts = new List<CranePartInfo>();
                    partsById.Add(part.CraneId, parts);
                }

                parts.Add(part);
            }

            return partsById;
        }
        /// <summary>
        /// Returns false and leaves part at its default value when the part cannot be resolved.
        /// </summary>
        private static bool TryResolveCranePartInfo(InstanceObject instance, out CranePartInfo part)
        {
            part = new();

            if (!TryResolveCraneId(instance, out var craneId))
                return false;

            if (!TryResolveCraneComponentType(instance, out var componentType))
                return false;

            part = new CranePartInfo
            {
                CraneId = craneId,
                ComponentType = componentType,
                ObjectId = instance.Id
            };

            return true;
        }

        private static bool TryResolveCraneId(InstanceObject instance, out int craneId)
        {
            // A missing id reads as int.MinValue, and only values above zero are accepted, so 0
            // and negative ids are rejected.
            craneId = instance.GetInt(nameof(CraneInfo.Id), int.MinValue);
            if (craneId > 0)
                return true;

            return false;
        }

        private static bool TryResolveCraneComponentType(InstanceObject instance, out CraneComponentType componentType)
        {
            var typeValue = instance.GetString(nameof(CranePartInfo.ComponentType));
            // A blank value returns false, so one malformed block is skipped by the LoadPartsById
            // scan.
            if (string.IsNullOrWhiteSpace(typeValue))
            {
                componentType = default;
                return false;
            }

            // Parse failures become the enum default, and that default is itself treated as
            // invalid. A block whose stored type names the default member is therefore skipped as
            // well.
            componentType = EnumParser.Parse<CraneComponentType>(typeValue) ?? default;
            if (componentType == default)
                return false;

            return true;
        }
    }
}
