/*
 * Links the label field flags to their selection names in both directions and fixes the order in
 * which CargoLabelComposer prints fields. FieldMap gives the name order used by Names and ToNames.
 * RenderOrder is a separate list, which puts Weight second. Name lookup ignores case, and unknown
 * names are skipped.
 */
using NorvoDex.Core.Constants;

namespace NorvoDex.Core.Service.Cargo;

public static class CargoLabelFields
{
    /// <summary>
    /// The standard set covers item, the dimensions, area, volume, weight and PL. It leaves out
    /// both ports, reference, stackable and stowage requirement.
    /// </summary>
    public const CargoLabelField StandardFields = CargoLabelField.Item
                                                  | CargoLabelField.Length
                                                  | CargoLabelField.Width
                                                  | CargoLabelField.Height
                                                  | CargoLabelField.Area
                                                  | CargoLabelField.Volume
                                                  | CargoLabelField.Weight
                                                  | CargoLabelField.PressureLoad;

    /// <summary>
    /// These selection names do not always match the prefixes the composer prints:
    /// StowageRequirement is named "Stowage requirements" here but prints as "SR".
    /// </summary>
    private static readonly (string Name, CargoLabelField Field)[] FieldMap =
    [
        ("Item", CargoLabelField.Item),
        ("Length", CargoLabelField.Length),
        ("Width", CargoLabelField.Width),
        ("Height", CargoLabelField.Height),
        ("Area", CargoLabelField.Area),
        ("Volume", CargoLabelField.Volume),
        ("Weight", CargoLabelField.Weight),
        ("POL", CargoLabelField.PortOfLoading),
        ("POD", CargoLabelField.PortOfDestination),
        ("Ref", CargoLabelField.Reference),
        ("Stackable", CargoLabelField.Stackable),
        ("Stowage requirements", CargoLabelField.StowageRequirement),
        ("PL", CargoLabelField.PressureLoad)
    ];

    public static CargoLabelField FromNames(IEnumerable<string>? names)
    {
        // A null list acts as empty and gives None. Duplicate names collapse in the set, and case
        // is ignored, so "pol" selects PortOfLoading.
        var selectedNames = new HashSet<string>(names ?? [], StringComparer.OrdinalIgnoreCase);
        var fields = CargoLabelField.None;

        foreach (var (name, field) in FieldMap)
        {
            if (selectedNames.Contains(name))
            {
                fields |= field;
            }
        }

        return fields;
    }

    public static string[] ToNames(CargoLabelField fields)
    {
        // None gives an empty array, because no mapped flag is set in it. Names come back in
        // FieldMap order whatever order they were selected in, so FromNames(ToNames(x)) rebuilds
        // every mapped bit of x.
        return FieldMap
            .Where(entry => fields.HasFlag(entry.Field))
            .Select(entry => entry.Name)
            .ToArray();
    }

    public static IReadOnlyList<string> Names { get; } = FieldMap
        .Select(entry => entry.Name)
        .ToArray();

    /// <summary>
    /// CargoLabelComposer prints in this order, which differs from FieldMap by putting Weight
    /// before Length.
    /// </summary>
    internal static IReadOnlyList<CargoLabelField> RenderOrder { get; } =
    [
        CargoLabelField.Item,
        CargoLabelField.Weight,
        CargoLabelField.Length,
        CargoLabelField.Width,
        CargoLabelField.Height,
        CargoLabelField.Area,
        CargoLabelField.Volume,
        CargoLabelField.PortOfLoading,
        CargoLabelField.PortOfDestination,
        CargoLabelField.Reference,
        CargoLabelField.Stackable,
        CargoLabelField.StowageRequirement,
        CargoLabelField.PressureLoad
    ];
}
