/*
 * Loads the HEB option list from JSON beside the assembly and validates it. It maps each entry to
 * a `LashingDto.HebOptionItem` in file order and caches the resulting read-only list for every
 * caller. The first `Get` does the work, and any exception from reading or validation comes out of
 * that call.
 */
using NorvoDex.Core.Dto;
using LashingDto = NorvoDex.Core.Dto.LashingDto;
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Config;

public static class HebOptionsConfigProvider
{
    private const string ConfigRelativePath = @"Config\HebOptionsConfig.json";
    /// <summary>
    /// The cached value is the converted DTO list rather than the raw config. Callers never see
    /// `HebOptionConfig` objects.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<LashingDto.HebOptionItem>> CachedOptions = new(LoadCore);

    public static IReadOnlyList<LashingDto.HebOptionItem> Get() => CachedOptions.Value;

    private static IReadOnlyList<LashingDto.HebOptionItem> LoadCore()
    {
        var assemblyDir = Path.GetDirectoryName(typeof(HebOptionsConfigProvider).Assembly.Location) ?? AppContext.BaseDirectory;
        var path = Path.Combine(assemblyDir, ConfigRelativePath);
        if (!File.Exists(path))
            throw new FileNotFoundException("Missing HEB options configuration file.", path);

        var config = ObjectMapper.Deserialize<HebOptionsConfig>(File.ReadAllText(path));
        Validate(config);
        // Wrapping the array keeps callers from adding, removing or replacing items in the shared
        // cached list. Entry order matches the JSON.
        return Array.AsReadOnly(
            config.Options
                .Select(option => new LashingDto.HebOptionItem(
                    option.Key,
                    option.DisplayLabel,
                    option.BlockName,
                    option.BlockFileName,
                    option.BadgeText,
                    option.Subtitle))
                .ToArray());
    }

    private static void Validate(HebOptionsConfig config)
    {
        if (config.Options.Count == 0)
            throw new InvalidOperationException("HEB options configuration must define at least one option.");

        // At least one option with a blank `blockName` must exist; more than one is also accepted.
        // The message calls this option "None".
        if (!config.Options.Any(option => string.IsNullOrWhiteSpace(option.BlockName)))
            throw new InvalidOperationException("HEB options configuration must include one option with empty blockName (None).");

        // Only options that name a block need a block file. The blank-block option may leave
        // `blockFileName` empty.
        if (config.Options.Any(option => !string.IsNullOrWhiteSpace(option.BlockName) && string.IsNullOrWhiteSpace(option.BlockFileName)))
            throw new InvalidOperationException("HEB options configuration must define blockFileName for each non-None option.");

        if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.Key)))
            throw new InvalidOperationException("HEB options configuration cannot contain empty key values.");

        // Runs after the empty-key check, so every key here is non-blank. Keys differing only in
        // case, such as "Small" and "small", count as duplicates.
        var duplicateKey = config.Options
            .GroupBy(option => option.Key, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicateKey != null)
            throw new InvalidOperationException($"HEB options configuration contains duplicate key '{duplicateKey.Key}'.");

        if (config.Options.Any(option => string.IsNullOrWhiteSpace(option.DisplayLabel)))
            throw new InvalidOperationException("HEB options configuration cannot contain empty displayLabel values.");
    }
}
