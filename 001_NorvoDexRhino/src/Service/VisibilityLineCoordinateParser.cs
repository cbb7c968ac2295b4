/*
 * Reading strips every bracket, splits on commas, requires exactly the expected count of parts and
 * parses each trimmed part as an invariant, finite number. Writing prints each coordinate with at
 * most three decimals in the bracketed pair form, which TryParsePointPair reads back as six
 * numbers.
 */
using System;
using System.Globalization;
using System.Linq;
using NorvoDex.Core.Utils;
using Rhino.Geometry;

namespace NorvoDex.Rhino.Service;

/// <summary>
/// Reads and writes the point text of the visibility-line command: one point as "x,y,z" and a
/// pair as "(x1,y1,z1),(x2,y2,z2)", in model millimetres with invariant numbers. Brackets and
/// spaces are optional when reading.
/// </summary>
internal static class VisibilityLineCoordinateParser
{
    /// <summary>
    /// On any failure the point stays Unset and error holds the message from TryParseNumbers.
    /// </summary>
    public static bool TryParsePoint(string? text, out Point3d point, out string error)
    {
        point = Point3d.Unset;
        if (!TryParseNumbers(text, 3, out var values, out error))
        {
            return false;
        }

        point = new Point3d(values[0], values[1], values[2]);
        return true;
    }

    public static bool TryParsePointPair(string? text, out Point3d first, out Point3d second, out string error)
    {
        first = Point3d.Unset;
        second = Point3d.Unset;
        if (!TryParseNumbers(text, 6, out var values, out error))
        {
            return false;
        }

        first = new Point3d(values[0], values[1], values[2]);
        second = new Point3d(values[3], values[4], values[5]);
        return true;
    }

    public static string FormatPointPairForPrompt(Point3d first, Point3d second)
    {
        return $"{FormatPoint(first)},{FormatPoint(second)}";
    }

    private static string FormatPoint(Point3d point)
    {
        // "0.###" rounds to at most three decimals and drops trailing zeros, e.g. 12.34567 gives
        // "12.346" and 5.0 gives "5", so a point read back can differ by up to 0.0005 mm.
        return string.Format(CultureInfo.InvariantCulture, "({0:0.###},{1:0.###},{2:0.###})", point.X, point.Y, point.Z);
    }

    private static bool TryParseNumbers(string? text, int count, out double[] values, out string error)
    {
        values = Array.Empty<double>();
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "No coordinates were given.";
            return false;
        }

        // Brackets are removed without checking pairing, so "(1,2),3" reads as three parts. Empty
        // parts are kept, so "1,,2,3" gives four parts and fails the count.
        var parts = text!.Replace("(", string.Empty).Replace(")", string.Empty).Split(',');
        if (parts.Length != count)
        {
            error = $"Expected {count} comma-separated numbers, got {parts.Length}.";
            return false;
        }

        var parsed = new double[count];
        for (var i = 0; i < count; i++)
        {
            // A part that parses to a non-finite value is reported as not a number too.
            if (!ParseUtils.TryParseDoubleInvariant(parts[i].Trim(), out parsed[i]) || !MathUtils.IsFinite(parsed[i]))
            {
                error = $"'{parts[i].Trim()}' is not a number.";
                return false;
            }
        }

        // Values are set only here, so a failed parse leaves callers an empty array.
        values = parsed;
        error = string.Empty;
        return true;
    }
}
