/*
 * Classifies the rigging around one crane as a single lift, a two-crane tandem lift or an invalid
 * setup, working from a flat list of parts that each pair a crane id with a cargo id. It first
 * finds the one cargo the active crane holds, then scans every part on that cargo for another
 * crane, and then checks that this partner crane holds only that same cargo. Each check returns
 * early, so the first rule broken decides the message.
 */
using NorvoDex.Core.Dto.CraneDto;

namespace NorvoDex.Core.Service.CraneMotion
{
    public static class CraneRiggingTopologyResolver
    {
        public static CraneRiggingTopologyResult Resolve(
            int activeCraneId,
            IEnumerable<CraneRiggingTopologyPart> parts)
        {
            if (activeCraneId <= 0)
                throw new ArgumentOutOfRangeException(nameof(activeCraneId));

            if (parts == null)
                throw new ArgumentNullException(nameof(parts));

            // The sequence is materialized once because it is filtered up to three times below; a
            // lazy enumerable would otherwise be re-run on each pass.
            IReadOnlyCollection<CraneRiggingTopologyPart> allParts =
                parts as IReadOnlyCollection<CraneRiggingTopologyPart>
                ?? parts.ToList();

            List<CraneRiggingTopologyPart> activeParts = allParts
                .Where(part => part.CraneId == activeCraneId)
                .ToList();

            // A crane with no parts at all counts as a single lift, with Guid.Empty as its cargo,
            // rather than as an error.
            if (activeParts.Count == 0)
                return CraneRiggingTopologyResult.Single(Guid.Empty);

            if (activeParts.Any(part => part.CargoId == Guid.Empty))
            {
                return CraneRiggingTopologyResult.Invalid(
                    $"Rigging for crane '{activeCraneId}' has no valid cargo assignment.");
            }

            // Take(2) is enough to tell one cargo from several. For example, parts on cargo A, A
            // and B give [A, B], and the crane is rejected.
            List<Guid> cargoIds = activeParts
                .Select(part => part.CargoId)
                .Distinct()
                .Take(2)
                .ToList();

            if (cargoIds.Count != 1)
            {
                return CraneRiggingTopologyResult.Invalid(
                    $"Crane '{activeCraneId}' is connected to multiple cargo assemblies.");
            }

            Guid cargoId = cargoIds[0];
            // This searches all parts, not only the active crane's, so that any other crane rigged
            // to the same cargo is found.
            List<CraneRiggingTopologyPart> cargoParts = allParts
                .Where(part => part.CargoId == cargoId)
                .ToList();

            if (cargoParts.Any(part => part.CraneId <= 0))
            {
                return CraneRiggingTopologyResult.Invalid(
                    $"Rigging for cargo '{cargoId}' has no valid crane assignment.");
            }

            // The active crane is excluded here. Zero other cranes means a single lift and one
            // means a tandem; two or more, capped by Take(2), are rejected.
            List<int> connectedCraneIds = cargoParts
                .Where(part => part.CraneId != activeCraneId)
                .Select(part => part.CraneId)
                .Distinct()
                .Take(2)
                .ToList();

            if (connectedCraneIds.Count == 0)
                return CraneRiggingTopologyResult.Single(cargoId);

            if (connectedCraneIds.Count > 1)
            {
                return CraneRiggingTopologyResult.Invalid(
                    $"Cargo '{cargoId}' is connected to more than two cranes.");
            }

            int partnerCraneId = connectedCraneIds[0];
            List<CraneRiggingTopologyPart> partnerParts = allParts
                .Where(part => part.CraneId == partnerCraneId)
                .ToList();

            if (partnerParts.Any(part => part.CargoId == Guid.Empty))
            {
                return CraneRiggingTopologyResult.Invalid(
                    $"Rigging for partner crane '{partnerCraneId}' has no valid cargo assignment.");
            }

            // At this point partnerParts holds at least one part on cargoId, so any other cargo id
            // means the partner is also rigged to a second assembly.
            if (partnerParts.Any(part => part.CargoId != cargoId))
            {
                return CraneRiggingTopologyResult.Invalid(
                    $"Partner crane '{partnerCraneId}' is connected to multiple cargo assemblies.");
            }

            return CraneRiggingTopologyResult.Tandem(partnerCraneId, cargoId);
        }
    }
}
