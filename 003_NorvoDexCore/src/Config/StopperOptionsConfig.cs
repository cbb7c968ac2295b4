/*
 * Defines the JSON shape of the stopper options file and loads it once into a read-only list of
 * StopperOptionItem. Get starts the Lazy, whose LoadCore finds Config\StopperOptionsConfig.json
 * next to the assembly, deserializes it with ObjectMapper, runs Validate and maps each entry in
 * file order. Here the None choice is not added in code: the file itself must contain an entry
 * with a blank BlockName, and several rules are relaxed for that entry. Any failure is cached by
 * the Lazy and thrown again on every later Get.
 */
using NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorvoDex.Core.Config
{
    public sealed class StopperOptionsConfig
    {
        public List<StopperOptionConfig> Options { get; set; } = new List<StopperOptionConfig>();
    }

    /// <summary>
    /// An entry with a blank BlockName acts as None. BadgeText and Subtitle are never validated and
    /// may stay empty.
    /// </summary>
    public sealed class StopperOptionConfig
    {
        public string Key { get; set; } = string.Empty;
        public string DisplayLabel { get; set; } = string.Empty;
        public string BlockName { get; set; } = string.Empty;
        public string BlockFileName { get; set; } = string.Empty;
        public string BadgeText { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        /// <summary>
        /// MaxKn is checked only for entries that have a BlockName, so the None entry may leave it
        /// at 0.
        /// </summary>
        public double MaxKn { get; set; }
    }

    public static class StopperOptionsConfigProvider
    {
        private const string ConfigRelativePath = "Config\\StopperOptionsConfig.json";
        /// <summary>
        /// LoadCore runs once, and its list or its exception is reused by every Get.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<StopperOptionItem>> CachedOptions =
            new Lazy<IReadOnlyList<StopperOptionItem>>(LoadCore);

        public static IReadOnlyList<StopperOptionItem> Get()
        {
            return CachedOptions.Value;
        }

        private static IReadOnlyList<StopperOptionItem> LoadCore()
        {
            // AppContext.BaseDirectory is used only when GetDirectoryName returns null.
            var assemblyDirectory = Path.GetDirectoryName(typeof(StopperOptionsConfigProvider).Assembly.Location)
                                   ?? AppContext.BaseDirectory;
            var configPath = Path.Combine(assemblyDirectory, ConfigRelativePath);
            if (!File.Exists(configPath))
                throw new FileNotFoundException("Missing stopper options configuration file.", configPath);

            var config = ObjectMapper.Deserialize<StopperOptionsConfig>(File.ReadAllText(configPath));
            Validate(config);

            // The list is kept in file order, so the None entry appears wherever the file places
            // it.
            return Array.AsReadOnly(config.Options.Select(option =>
                new StopperOptionItem(
                    option.Key,
                    option.DisplayLabel,
                    option.BlockName,
                    option.BlockFileName,
                    option.BadgeText,
                    option.Subtitle,
                    option.MaxKn)).ToArray());
        }

        /// <summary>
        /// Rule order differs from the other providers: the None and blockFileName rules run before
        /// the empty-key rule, so a file breaking both reports the former.
        /// </summary>
        private static void Validate(StopperOptionsConfig config)
        {
            if (config.Options.Count == 0)
                throw new InvalidOperationException("Stopper options configuration must define at least one option.");

            // Any entry with a blank BlockName counts as None, so more than one such entry passes.
            // For example, entries keyed "none" and "off", both with BlockName "", are accepted.
            var hasNoneOption = config.Options.Any(option => string.IsNullOrWhiteSpace(option.BlockName));
            if (!hasNoneOption)
                throw new InvalidOperationException("Stopper options configuration must include one option with empty blockName (None).");

            // BlockFileName is required only when BlockName is set, so the None entry may leave it
            // blank.
            if (config.Options.Any(option =>
                !string.IsNullOrWhiteSpace(option.BlockName) &&
                string.IsNullOrWhiteSpace(option.BlockFileName)))
                throw new InvalidOperationException("Stopper options configuration must define blockFileName for each non-None option.");

            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.Key)))
                throw new InvalidOperationException("Stopper options configuration cannot contain empty key values.");

            // Keys were already checked to be non-blank above. Grouping ignores case, so "A" and
            // "a" collide.
            var firstDuplicateGroup = config.Options
                .GroupBy(option => option.Key, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            if (firstDuplicateGroup != null)
                throw new InvalidOperationException(
                    $"Stopper options configuration contains duplicate key '{firstDuplicateGroup.Key}'.");

            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.DisplayLabel)))
                throw new InvalidOperationException("Stopper options configuration cannot contain empty displayLabel values.");

            // MaxKn must be strictly positive for entries with a block, so 0 fails there, while
            // the None entry is exempt.
            if (config.Options.Any(option =>
                !string.IsNullOrWhiteSpace(option.BlockName) &&
                option.MaxKn <= 0d))
                throw new InvalidOperationException("Stopper options configuration must define positive maxKn for each non-None option.");
        }
    }
}
