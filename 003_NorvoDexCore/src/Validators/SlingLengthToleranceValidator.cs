/*
 * Rejects sling lengths outside the window from the input length up to the input length plus the
 * tolerance, and throws one exception that lists every offending sling.
 */
using NorvoDex.Core.Dto.CraneDto;
using NorvoDex.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorvoDex.Core.Validators
{
    internal static class SlingLengthToleranceValidator
    {
        public static void ThrowIfExceeded(IReadOnlyList<SlingLengthDetail> slingLengths, double inputToleranceMm)
        {
            // Both comparisons carry the 1e-6 slack from MathUtils; an input of 5000 with
            // tolerance 20 accepts 5000 to 5020 mm, so 4999 or 5021 fails.
            List<SlingLengthDetail> slingLengthsExceedingTolerance = slingLengths
                .Where(s =>
                    MathUtils.LessThan(s.LengthMm, s.InputLengthMm) ||
                    MathUtils.GreaterThan(s.LengthMm, s.InputLengthMm + inputToleranceMm))
                .ToList();

            if (slingLengthsExceedingTolerance.Count == 0)
            {
                return;
            }

            string details = string.Join(
                "; ",
                slingLengthsExceedingTolerance.Select(s =>
                    $"{s.Role} = {s.LengthMm:F0} mm (input {s.InputLengthMm:F0} mm, tolerance {inputToleranceMm:F0} mm)"));

            throw new InvalidOperationException($"Sling length exceeds tolerance: {details}");
        }
    }
}
