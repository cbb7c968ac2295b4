/*
 * A fixed string value paired with a check flag. The constructor sets the flag without notifying,
 * while later changes raise PropertyChanged.
 */
namespace NorvoDex.Core.Models;

public sealed class SelectableItem : ModelBase
{
    private bool _isChecked;

    public SelectableItem(string value, bool isChecked)
    {
        Value = value;
        _isChecked = isChecked;
    }

    public string Value { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }
}
