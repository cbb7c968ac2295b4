/*
 * A filter condition entered as text: Input is parsed into Value, Match tests a number against
 * Operator and Value, and the IDataErrorInfo indexer flags text that will not parse, for bound
 * validation.
 */
using NorvoDex.Core.Dto;
using NorvoDex.Core.Utils;
using System.ComponentModel;
using System.Globalization;

namespace NorvoDex.Core.Models;

public class NumericFilter : ModelBase, IDataErrorInfo
{
    private NumericOperator _operator;
    private string? _input;
    private double? _value;

    public NumericOperator Operator
    {
        get => _operator;
        set => SetProperty(ref _operator, value);
    }

    public string? Input
    {
        get => _input;
        set
        {
            // Parsing runs only when the text actually changes. Value can also be set directly,
            // which leaves Input untouched.
            if (SetProperty(ref _input, value))
                ParseInput();
        }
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

    public double? Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }


    public bool Match(double source)
    {
        // An unset operator, or empty or unparsable input, lets every source through. For example,
        // Input "abc" gives Value null, so Match returns true while the indexer reports an error.
        if (Operator == NumericOperator.None || Value is null)
            return true;

        // Comparisons are exact. With GreaterThan and Value 5, Match(7) is true and Match(5) is
        // false, and Equal uses double equality with no tolerance.
        return Operator switch
        {
            NumericOperator.GreaterThan => source > Value,
            NumericOperator.GreaterOrEqual => source >= Value,
            NumericOperator.LessThan => source < Value,
            NumericOperator.LessOrEqual => source <= Value,
            NumericOperator.Equal => Equals(source, Value),
            _ => true
        };
    }

    public void Reset()
    {
        Operator = NumericOperator.None;
        Input = null;
        // This line matters when Input was already null, because then the Input assignment does
        // not reparse and a directly set Value would survive.
        Value = null;
    }

    #region Validation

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
