/*
 * Comparison operators for numeric tests; None, value 0, is the default.
 */
namespace NorvoDex.Core.Dto;

public enum NumericOperator
{
    None,
    GreaterThan,
    GreaterOrEqual,
    LessThan,
    LessOrEqual,
    Equal
}
