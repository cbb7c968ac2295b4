/*
 * Loads the crane configuration JSON next to the assembly once, validates it, and hands every
 * caller the same cached instance. The first `Get` call reads the file and runs the checks. Any
 * failure, such as a missing file or a rule broken in `Validate`, surfaces as an exception from
 * that call. Ship-level rules run first, then crane ids, then each crane's load-chart order.
 */
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Config
{
    public static class CraneConfigProvider
    {
        private const string ConfigRelativePath = @"Config\CraneConfig.json";
        /// <summary>
        /// The default `Lazy&lt;T&gt;` mode is thread-safe and runs `LoadCore` at most once. An
        /// exception thrown by the factory is also cached, so later `Get` calls rethrow it instead
        /// of retrying the file.
        /// </summary>
        private static readonly Lazy<CraneConfig> CachedConfig = new(LoadCore);

        public static CraneConfig Get() => CachedConfig.Value;

        private static CraneConfig LoadCore()
        {
            // `Location` can be an empty string for single-file or in-memory assemblies.
            // `GetDirectoryName` then returns null, and the app base directory is used instead.
            var assemblyDir = Path.GetDirectoryName(typeof(CraneConfigProvider).Assembly.Location) ?? AppContext.BaseDirectory;
            var path = Path.Combine(assemblyDir, ConfigRelativePath);
            if (!File.Exists(path))
                throw new FileNotFoundException("Missing crane configuration file.", path);

            var config = ObjectMapper.Deserialize<CraneConfig>(File.ReadAllText(path));
            Validate(config);
            return config;
        }

        private static void Validate(CraneConfig config)
        {
            if (config.Ships.Count == 0)
                throw new InvalidOperationException("Crane configuration must define at least one ship.");

            if (config.Ships.Any(ship => string.IsNullOrWhiteSpace(ship.ShipType)))
                throw new InvalidOperationException("Crane configuration cannot contain empty shipType values.");

            // Ship types are compared case-insensitively. "Bulk" and "bulk" count as a duplicate,
            // and the first such group found is reported.
            var duplicateShipType = config.Ships
                .GroupBy(ship => ship.ShipType, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            if (duplicateShipType != null)
                throw new InvalidOperationException($"Crane configuration contains duplicate shipType '{duplicateShipType.Key}'.");

            foreach (var ship in config.Ships)
            {
                if (ship.Cranes.Count == 0)
                    throw new InvalidOperationException($"Crane configuration for shipType '{ship.ShipType}' must define at least one crane.");

                // The duplicate-id check runs before the id-range check. A list like 0, 0 is
                // therefore reported as duplicate rather than as an id below 1.
                var duplicateId = ship.Cranes.GroupBy(crane => crane.Id).FirstOrDefault(group => group.Count() > 1);
                if (duplicateId != null)
                    throw new InvalidOperationException($"Crane configuration for shipType '{ship.ShipType}' contains duplicate crane id '{duplicateId.Key}'.");

                if (ship.Cranes.Any(crane => crane.Id <= 0))
                    throw new InvalidOperationException($"Crane configuration for shipType '{ship.ShipType}' cannot contain crane ids less than 1.");

                foreach (var crane in ship.Cranes)
                    ValidateLoadChart(ship.ShipType, crane);
            }
        }

        private static void ValidateLoadChart(string shipType, CranePositionConfig crane)
        {
            var points = crane.LoadChart;
            // Starts at index 1, so an empty or single-point chart passes. Radii 5000 then 5000
            // fail because equal radii are not strictly ascending.
            for (var i = 1; i < points.Count; i++)
            {
                if (points[i].RadiusMm <= points[i - 1].RadiusMm)
                    throw new InvalidOperationException(
                        $"Crane {crane.Id} on shipType '{shipType}': loadChart must be ordered by strictly ascending radiusMm.");
            }
        }
    }
}
