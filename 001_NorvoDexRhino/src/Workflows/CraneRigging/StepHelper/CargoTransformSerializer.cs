/*
 * Converts a RhinoCommon Transform to and from a string of 16 round-trip numbers joined by '|',
 * and reads that string back from the cargo's "RiggingOriginalCargoTransform" user string.
 * TrySerialize only builds the string; storing it on the cargo is left to the caller. Both
 * directions reject a matrix that is invalid or has no inverse. When reading, a missing snapshot
 * and a corrupt snapshot both return false, but only a corrupt one sets an error message.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Globalization;

namespace NorvoDex.Rhino.Workflows.CraneRigging.StepHelper;

/// <summary>
/// Stores an exact cargo transform as a round-trip document userstring.
/// </summary>
internal static class CargoTransformSerializer
{
    private const char SnapshotSeparator = '|';
    private const int MatrixValueCount = 16;

    internal static bool TryReadOriginalCargoTransform(
        RhinoObject cargo,
        out Transform transform,
        out string error)
    {
        transform = Transform.Unset;
        error = string.Empty;

        var serializedTransform = cargo.Attributes.GetUserString(
            "RiggingOriginalCargoTransform");
        // No snapshot is not an error: this returns false with an empty error, which
        // RestoreCargoOriginStep treats as legacy rigging rather than a failure.
        if (serializedTransform == null)
            return false;

        if (TryDeserialize(serializedTransform, out transform))
            return true;

        // A snapshot exists but cannot be parsed or is unusable, so the caller gets a message
        // naming the cargo.
        error = $"Cargo '{cargo.Id}' has an invalid rigging origin snapshot.";
        transform = Transform.Unset;
        return false;
    }

    internal static bool TrySerialize(Transform transform, out string serializedTransform)
    {
        serializedTransform = string.Empty;
        if (!IsUsable(transform))
            return false;

        // Values are written row by row, so slot k holds element [k / 4, k % 4]; for example, the
        // X translation at [0,3] lands in slot 3.
        var values = new string[MatrixValueCount];
        int kValue = 0;
        for (int x = 0; x < 4; x++)
        {
            for (int y = 0; y < 4; y++)
            {
                // The "R" format with the invariant culture yields text that parses back to the
                // identical double, so a restore is exact and does not depend on the user's
                // decimal separator.
                values[kValue++] = transform[x, y].ToString("R", CultureInfo.InvariantCulture);
            }
        }

        serializedTransform = string.Join(SnapshotSeparator.ToString(), values);
        return true;
    }

    private static bool TryDeserialize(string serializedTransform, out Transform transform)
    {
        transform = Transform.Unset;
        var values = serializedTransform.Split(SnapshotSeparator);
        // Any count other than 16 is rejected; for example, a trailing separator gives 17 parts.
        if (values.Length != MatrixValueCount)
            return false;

        // The identity start value only satisfies the compiler; all 16 elements are overwritten
        // below.
        var matrix = Transform.Identity;
        int kValue = 0;
        for (int x = 0; x < 4; x++)
        {
            for (int y = 0; y < 4; y++)
            {
                if (!double.TryParse(
                    values[kValue++],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double value))
                {
                    // A single unparseable value rejects the whole snapshot, leaving transform as
                    // Unset.
                    return false;
                }

                matrix[x, y] = value;
            }
        }

        // Applies the same validity check as TrySerialize, so a hand-edited singular matrix is
        // refused on read.
        if (!IsUsable(matrix))
            return false;

        transform = matrix;
        return true;
    }

    /// <summary>
    /// A matrix passes only if it is valid and invertible; a matrix with a zero scale factor fails.
    /// </summary>
    private static bool IsUsable(Transform transform) =>
        transform.IsValid && transform.TryGetInverse(out _);
}
