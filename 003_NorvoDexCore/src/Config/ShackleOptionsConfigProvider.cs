/*
 * Loads shackle options once from a JSON file next to the assembly, validates them and serves them
 * as a read-only list with a built-in None entry first. Get starts the load through a Lazy on
 * first use, so the file is read at most once per process and later edits to it are not seen. Find
 * searches that same list. LoadCore resolves the path, deserializes with ObjectMapper and calls
 * Validate before building any item, so a bad file fails the first Get instead of yielding a
 * partial list.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorvoDex.Core.Config
{
    /// <summary>
    /// Provides shackle options from a shared JSON configuration file.
    /// </summary>
    public static class ShackleOptionsConfigProvider
    {
        /// <summary>
        /// Resolved against the assembly directory, so an assembly in folder X reads
        /// X\Config\ShackleOptionsConfig.json.
        /// </summary>
        private const string ConfigRelativePath = "Config\\ShackleOptionsConfig.json";
        /// <summary>
        /// A Lazy built from a value factory runs LoadCore once in its default thread-safe mode and
        /// also caches any exception, so a missing or invalid file makes every later Get throw the
        /// same error.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<ShackleOptionItem>> CachedOptions =
            new Lazy<IReadOnlyList<ShackleOptionItem>>(LoadCore);

        /// <summary>
        /// Gets the configured shackle options.
        /// </summary>
        public static IReadOnlyList<ShackleOptionItem> Get()
        {
            return CachedOptions.Value;
        }

        /// <summary>
        /// Finds one configured shackle option by key.
        /// Empty keys resolve to the built-in None option.
        /// </summary>
        /// <param name="key">Shackle option key.</param>
        public static ShackleOptionItem Find(string key)
        {
            // Blank or whitespace keys return None without reading the cache, so this path never
            // triggers the file load.
            if (string.IsNullOrWhiteSpace(key))
                return ShackleOptionItem.None;

            // Keys match ignoring case, so "s12" finds "S12". An unknown key yields the default of
            // ShackleOptionItem rather than throwing.
            return Get().FirstOrDefault(option => string.Equals(option.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        private static IReadOnlyList<ShackleOptionItem> LoadCore()
        {
            // AppContext.BaseDirectory is used only when GetDirectoryName returns null for the
            // assembly location.
            var assemblyDirectory = Path.GetDirectoryName(typeof(ShackleOptionsConfigProvider).Assembly.Location)
                                   ?? AppContext.BaseDirectory;
            var configPath = Path.Combine(assemblyDirectory, ConfigRelativePath);
            if (!File.Exists(configPath))
                throw new FileNotFoundException("Missing shackle options configuration file.", configPath);

            // The result is passed to Validate, which accepts null and throws on it, so a null
            // from the mapper never reaches the mapping step.
            var config = ObjectMapper.Deserialize<ShackleOptionsConfig>(File.ReadAllText(configPath));
            Validate(config);

            // None goes first, so index 0 is always the empty choice. Validate forbids a
            // configured key "None" so that the choice cannot appear twice.
            var items = new List<ShackleOptionItem>
            {
                ShackleOptionItem.None
            };

            items.AddRange(config.Options.Select(option =>
                new ShackleOptionItem(option.Key, option.DisplayLabel, option.BlockName, option.BlockFileName, option.Folder, option.WeightTons)));

            // Callers get a read-only view of the array, so they cannot add or remove entries in
            // the shared cached list.
            return Array.AsReadOnly(items.ToArray());
        }

        private static void Validate(ShackleOptionsConfig? config)
        {
            // An empty Options list is rejected, so the final list always holds None plus at least
            // one configured option.
            if (config == null || config.Options.Count == 0)
                throw new InvalidOperationException("Shackle options configuration must define at least one option.");

            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.Key)))
                throw new InvalidOperationException("Shackle options configuration cannot contain empty key values.");

            if (config.Options.Any(option => string.Equals(option.Key, "None", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Shackle options configuration cannot redefine the built-in None option.");

            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.DisplayLabel)))
                throw new InvalidOperationException("Shackle options configuration cannot contain empty displayLabel values.");

            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.BlockName)))
                throw new InvalidOperationException("Shackle options configuration must define blockName for each option.");

            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.BlockFileName)))
                throw new InvalidOperationException("Shackle options configuration must define blockFileName for each option.");

            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.Folder)))
                throw new InvalidOperationException("Shackle options configuration must define folder for each option.");

            // NaN fails every comparison, so the check WeightTons < 0 alone would let NaN through.
            // Infinities are rejected explicitly. A weight of 0 is allowed.
            if (config.Options.Any(option =>
                option.WeightTons < 0d ||
                double.IsNaN(option.WeightTons) ||
                double.IsInfinity(option.WeightTons)))
                throw new InvalidOperationException("Shackle options configuration cannot contain invalid or negative weightTons values.");

            // Grouping ignores case, so keys "A" and "a" collide. Only the first duplicate group
            // found is named in the message.
            var firstDuplicateGroup = config.Options
                .GroupBy(option => option.Key, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            if (firstDuplicateGroup != null)
                throw new InvalidOperationException(
                    $"Shackle options configuration contains duplicate key '{firstDuplicateGroup.Key}'.");
        }
    }
}
