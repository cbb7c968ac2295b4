/*
 * Text-box model that keeps the raw Input and a parsed Value in step. Value is read-only from
 * outside, so it always reflects the last parse of Input.
 */
using NorvoDex.Core.Utils;
using System.ComponentModel;
using System.Globalization;

namespace NorvoDex.Core.Models;

public class NumericInput : ModelBase, IDataErrorInfo
{
    private string? _input;
    private double? _value;

    public string? Input
    {
        get => _input;
        set
        {
            if (SetProperty(ref _input, value))
                ParseInput();
        }
    }

    public double? Value
    {
        get => _value;
        private set => SetProperty(ref _value, value);
    }

    private void ParseInput()
    {
        if (string.IsNullOrWhiteSpace(Input))
        {
            Value = null;
            return;
        }

        if (ParseUtils.TryParseDoubleInvariant(Input, out var number, NumberStyles.Float))
        {
            Value = number;
        }
        else
        {
            Value = null;
        }
    }

    /// <summary>
    /// True for non-blank text that failed to parse. It is computed on read and raises no change
    /// notification of its own.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(Input) && Value is null;

    #region Validation

    /// <summary>
    /// The indexer reparses Input rather than reading Value, and returns a message only for the
    /// Input column.
    /// </summary>
    public string? this[string columnName]
    {
        get
        {
            if (columnName != nameof(Input))
                return null;

            if (string.IsNullOrWhiteSpace(Input))
                return null; // empty = no error

            if (!ParseUtils.TryParseDoubleInvariant(Input, out _, NumberStyles.Float))
                return "Invalid number format";

            return null;
        }
    }

    public string? Error => null;

    #endregion
}
