/*
 * One numbered input row for a lashing calculation, made of four numeric text fields plus
 * transverse and longitudinal direction codes. Every edit is funnelled into a single Changed
 * event, so a listener can recompute whenever any part of the row changes.
 */
namespace NorvoDex.Core.Models.Lashing;

public sealed class LashingInputRowViewModel : ModelBase
{
    /// <summary>
    /// Both direction codes start at 1 and accept any int, with no range check.
    /// </summary>
    private int _transverseDirectionCode = 1;
    private int _longitudinalDirectionCode = 1;

    public LashingInputRowViewModel(int number)
    {
        Number = number;
        MaxSecuringLoad = new NumericInput();
        VerticalAngle = new NumericInput();
        HorizontalAngle = new NumericInput();
        HorizontalDistance = new NumericInput();

        // An edit that changes a field's parsed number raises Changed twice. The first event is
        // for Input while Value still holds the old number, and the second is for Value.
        MaxSecuringLoad.PropertyChanged += OnNumericInputChanged;
        VerticalAngle.PropertyChanged += OnNumericInputChanged;
        HorizontalAngle.PropertyChanged += OnNumericInputChanged;
        HorizontalDistance.PropertyChanged += OnNumericInputChanged;
    }

    public int Number { get; }

    public NumericInput MaxSecuringLoad { get; }

    public NumericInput VerticalAngle { get; }

    public NumericInput HorizontalAngle { get; }

    public NumericInput HorizontalDistance { get; }

    public int TransverseDirectionCode
    {
        get => _transverseDirectionCode;
        set
        {
            if (SetProperty(ref _transverseDirectionCode, value))
            {
                Changed?.Invoke();
            }
        }
    }

    public int LongitudinalDirectionCode
    {
        get => _longitudinalDirectionCode;
        set
        {
            if (SetProperty(ref _longitudinalDirectionCode, value))
            {
                Changed?.Invoke();
            }
        }
    }

    public event Action? Changed;

    private void OnNumericInputChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(NumericInput.Input) or nameof(NumericInput.Value))
        {
            Changed?.Invoke();
        }
    }
}
