/*
 * An immutable pair of an integer value and a label.
 */
namespace NorvoDex.Core.Dto.LashingDto;

public sealed class LashingChoice
{
    public LashingChoice(int value, string label)
    {
        Value = value;
        // A null label is stored as an empty string, so Label is never null.
        Label = label ?? string.Empty;
    }

    public int Value { get; }

    public string Label { get; }
}
