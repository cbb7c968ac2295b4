/*
 * Loads the lashing report JSON beside the assembly once and caches it for all callers after
 * validation. Validation first requires non-empty choice and default-row lists. It then checks
 * that each acceleration table and correction list is sized to the vertical and longitudinal
 * position counts. Finally, every default selection and lashing direction code must name a defined
 * choice. The first `Get` call throws on any failure, and `Lazy<T>` caches that exception for
 * later calls.
 */
using NorvoDex.Core.Utils;

namespace NorvoDex.Core.Config;

public static class LashingReportConfigProvider
{
    private const string ConfigRelativePath = @"Config\LashingReportConfig.json";
    private static readonly Lazy<LashingReportConfig> CachedConfig = new(LoadCore);

    public static LashingReportConfig Get() => CachedConfig.Value;

    private static LashingReportConfig LoadCore()
    {
        var assemblyDir = Path.GetDirectoryName(typeof(LashingReportConfigProvider).Assembly.Location) ?? AppContext.BaseDirectory;
        var path = Path.Combine(assemblyDir, ConfigRelativePath);
        if (!File.Exists(path))
            throw new FileNotFoundException("Missing lashing configuration file.", path);

        var config = ObjectMapper.Deserialize<LashingReportConfig>(File.ReadAllText(path));
        Validate(config);
        return config;
    }

    private static void Validate(LashingReportConfig config)
    {
        if (config.CalculationMethods.Count == 0)
            throw new InvalidOperationException("Lashing configuration must define calculation methods.");

        if (config.VerticalPositions.Count == 0 || config.LongitudinalPositions.Count == 0)
            throw new InvalidOperationException("Lashing configuration must define position choices.");

        if (config.TransverseDirections.Count == 0 || config.LongitudinalDirections.Count == 0)
            throw new InvalidOperationException("Lashing configuration must define direction choices.");

        // For 3 vertical and 4 longitudinal positions, the transverse table must have 3 rows. The
        // next check requires each row to hold 4 values.
        if (config.BaseTransverseAccelerations.Count != config.VerticalPositions.Count)
            throw new InvalidOperationException("Base transverse acceleration rows must match the number of vertical positions.");

        if (config.BaseTransverseAccelerations.Any(row => row.Count != config.LongitudinalPositions.Count))
            throw new InvalidOperationException("Each transverse acceleration row must match the number of longitudinal positions.");

        // The longitudinal list follows the vertical positions, while the vertical list below
        // follows the longitudinal positions.
        if (config.BaseLongitudinalAccelerations.Count != config.VerticalPositions.Count)
            throw new InvalidOperationException("Base longitudinal accelerations must match the number of vertical positions.");

        if (config.BaseVerticalAccelerations.Count != config.LongitudinalPositions.Count)
            throw new InvalidOperationException("Base vertical accelerations must match the number of longitudinal positions.");

        // Only the count of correction rows is checked. Their factors, exponents and anchors are
        // not.
        if (config.PositionCorrections.Count != config.VerticalPositions.Count)
            throw new InvalidOperationException("Position correction rows must match the number of vertical positions.");

        if (config.Defaults.Lashings.Count == 0)
            throw new InvalidOperationException("Lashing configuration must define default lashing rows.");

        // Matching is by choice `Value`. A default of 2 is valid only if some choice has `Value ==
        // 2`, whatever its position in the list.
        ValidateChoiceExists(config.CalculationMethods, config.Defaults.SelectedCalculationMethod, "Default selected calculation method is not defined in calculationMethods.");
        ValidateChoiceExists(config.VerticalPositions, config.Defaults.SelectedVerticalPosition, "Default selected vertical position is not defined in verticalPositions.");
        ValidateChoiceExists(config.LongitudinalPositions, config.Defaults.SelectedLongitudinalPosition, "Default selected longitudinal position is not defined in longitudinalPositions.");

        // Each default row must carry valid direction codes. Row numbers themselves are not
        // checked for uniqueness or order.
        foreach (var lashing in config.Defaults.Lashings)
        {
            ValidateChoiceExists(config.TransverseDirections, lashing.TransverseDirectionCode, $"Default lashing row {lashing.Number} has an unknown transverse direction code.");
            ValidateChoiceExists(config.LongitudinalDirections, lashing.LongitudinalDirectionCode, $"Default lashing row {lashing.Number} has an unknown longitudinal direction code.");
        }
    }

    /// <summary>
    /// Throws with the caller's message when no choice has the given `Value`.
    /// </summary>
    private static void ValidateChoiceExists(IEnumerable<LashingChoiceConfig> choices, int value, string message)
    {
        if (!choices.Any(choice => choice.Value == value))
            throw new InvalidOperationException(message);
    }
}
