/*
 * A one-way WPF converter that shows a Rhino Point3d as comma-separated coordinates with two
 * decimals.
 */
using Rhino.Geometry;
using System.Globalization;
using System.Windows.Data;

namespace NorvoDex.Plugin.Services;

public class Point3dToStringConverter : IValueConverter
{
    public object Convert(object point3d, Type targetType, object parameter, CultureInfo culture)
    {
        if (point3d is Point3d)
        {
            Point3d point = (Point3d)point3d;

            // Point3d.Unset is shown as the placeholder text rather than its sentinel coordinates,
            // and values that are not points give an empty string.
            if (!point.Equals(Point3d.Unset))
            {
                // Formatting uses the thread's current culture, not the culture argument, so under
                // an English culture (1.234, 5, -0.5) gives "1.23, 5.00, -0.50".
                string[] xyz = { point.X.ToString("F2"), point.Y.ToString("F2"), point.Z.ToString("F2") };
                return string.Join(", ", xyz);
            }
            else return "#Un-define";
        }

        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Binding.DoNothing leaves the source untouched, so edits in the bound text never flow
        // back to the point.
        return Binding.DoNothing;
    }
}
