/*
 * Criteria for colouring cargo; Undefined, value 0, is the default.
 */
namespace NorvoDex.Core.Constants;

public enum ColorBy
{
    Undefined,
    Pol,
    Pod,
    Reference,
    Type,
}
