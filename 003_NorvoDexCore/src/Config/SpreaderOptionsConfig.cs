/*
 * Defines the JSON shape of the spreader options file and loads it once into a read-only list of
 * SpreaderOptionItem. Get starts the Lazy, whose LoadCore finds Config\SpreaderOptionsConfig.json
 * next to the assembly, deserializes it with ObjectMapper, runs Validate and only then maps each
 * entry field by field. Unlike the shackle list, no None entry is added here, so the list holds
 * only the configured options, in file order. A load or validation failure is cached by the Lazy
 * and thrown again on each later Get.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorvoDex.Core.Config
{
    /// <summary>
    /// Root object of the JSON file. Options starts as an empty list, which Validate rejects with
    /// its at-least-one message.
    /// </summary>
    public sealed class SpreaderOptionsConfig
    {
        public List<SpreaderOptionConfig> Options { get; set; } = new List<SpreaderOptionConfig>();
    }

    /// <summary>
    /// One spreader entry. Its strings default to empty, and Validate rejects blank Key,
    /// DisplayLabel, BlockName, BlockFileName and Folder.
    /// </summary>
    public sealed class SpreaderOptionConfig
    {
        public string Key { get; set; } = string.Empty;
        public string DisplayLabel { get; set; } = string.Empty;
        public string BlockName { get; set; } = string.Empty;
        public string BlockFileName { get; set; } = string.Empty;
        public string Folder { get; set; } = string.Empty;
        /// <summary>
        /// These offsets are in millimetres. Validate rejects negative values but allows 0.
        /// </summary>
        public double TopPointDropMm { get; set; }
        public double BottomPointRaiseMm { get; set; }
        public double WeightTons { get; set; }
        /// <summary>
        /// The point lists and SupportedVessels are not validated here and go straight to the
        /// SpreaderOptionItem constructor.
        /// </summary>
        public List<double> TopPointsMm { get; set; } = new List<double>();
        public List<double> BottomPointsMm { get; set; } = new List<double>();
        public List<string> SupportedVessels { get; set; } = new List<string>();
    }

    public static class SpreaderOptionsConfigProvider
    {
        private const string ConfigRelativePath = "Config\\SpreaderOptionsConfig.json";
        /// <summary>
        /// Same pattern as the shackle provider: LoadCore runs once, and its list or its exception
        /// is reused by every Get.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<SpreaderOptionItem>> CachedOptions =
            new Lazy<IReadOnlyList<SpreaderOptionItem>>(LoadCore);

        public static IReadOnlyList<SpreaderOptionItem> Get()
        {
            return CachedOptions.Value;
        }

        private static IReadOnlyList<SpreaderOptionItem> LoadCore()
        {
            // AppContext.BaseDirectory is used only when GetDirectoryName returns null.
            var assemblyDirectory = Path.GetDirectoryName(typeof(SpreaderOptionsConfigProvider).Assembly.Location)
                                   ?? AppContext.BaseDirectory;
            var configPath = Path.Combine(assemblyDirectory, ConfigRelativePath);
            if (!File.Exists(configPath))
                throw new FileNotFoundException("Missing spreader options configuration file.", configPath);

            var config = ObjectMapper.Deserialize<SpreaderOptionsConfig>(File.ReadAllText(configPath));
            Validate(config);

            // Each config entry maps to one item in file order. The arguments are positional, so
            // swapping two doubles such as TopPointDropMm and BottomPointRaiseMm would compile and
            // silently exchange the offsets.
            return Array.AsReadOnly(config.Options.Select(option =>
                new SpreaderOptionItem(
                    option.Key,
                    option.DisplayLabel,
                    option.BlockName,
                    option.BlockFileName,
                    option.Folder,
                    option.TopPointDropMm,
                    option.BottomPointRaiseMm,
                    option.WeightTons,
                    option.TopPointsMm,
                    option.BottomPointsMm,
                    option.SupportedVessels)).ToArray());
        }

        /// <summary>
        /// Checks run in sequence and the first failure throws, so a file with several problems
        /// reports only the earliest rule it breaks.
        /// </summary>
        private static void Validate(SpreaderOptionsConfig config)
        {
            if (config.Options.Count == 0)
                throw new InvalidOperationException("Spreader options configuration must define at least one option.");

            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.Key)))
                throw new InvalidOperationException("Spreader options configuration cannot contain empty key values.");

            if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.DisplayLabel)))
                throw new InvalidOperationException("Spreader options configuration cannot contain empty displayLabel values.");

            // One combined rule covers all three block fields, so the message does not say which
            // of them is blank.
            if (config.Options.Any(option =>
                string.IsNullOrWhiteSpace(option.BlockName) ||
                string.IsNullOrWhiteSpace(option.BlockFileName) ||
                string.IsNullOrWhiteSpace(option.Folder)))
                throw new InvalidOperationException("Spreader options configuration must define blockName, blockFileName and folder for each option.");

            // Zero offsets pass. Only values below 0 on either offset fail.
            if (config.Options.Any(option => option.TopPointDropMm < 0d || option.BottomPointRaiseMm < 0d))
                throw new InvalidOperationException("Spreader options configuration cannot contain negative attachment offsets.");

            // NaN would slip past the < 0 test, because comparisons with NaN are false, so it is
            // checked explicitly along with infinity.
            if (config.Options.Any(option =>
                option.WeightTons < 0d ||
                double.IsNaN(option.WeightTons) ||
                double.IsInfinity(option.WeightTons)))
                throw new InvalidOperationException("Spreader options configuration cannot contain invalid or negative weightTons values.");

            // Keys are grouped ignoring case, so "S1" and "s1" count as duplicates. Only the first
            // duplicate group found is named.
            var firstDuplicateGroup = config.Options
                .GroupBy(option => option.Key, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(group => group.Count() > 1);
            if (firstDuplicateGroup != null)
                throw new InvalidOperationException(
                    $"Spreader options configuration contains duplicate key '{firstDuplicateGroup.Key}'.");
        }
    }
}
