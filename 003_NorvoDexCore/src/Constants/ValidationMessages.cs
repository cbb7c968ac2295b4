/*
 * Messages shown for a bad number or an empty required field.
 */
namespace NorvoDex.Core.Constants;

public static class ValidationMessages
{
    public const string InvalidNumberFormat = "Invalid number format";
    public const string RequiredField = "This field is required";
}
