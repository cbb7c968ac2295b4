// Stand-in for RhinoCommon (Rhino can't be had here): RhinoMath constants and helpers.
namespace Rhino
{
    public static partial class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386962890625e-10;
        public const double SqrtEpsilon = 1.490116119385000000e-8;
        public const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees) => degrees * System.Math.PI / 180.0;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static double Clamp(double value, double bound1, double bound2) =>
            System.Math.Max(System.Math.Min(bound1, bound2), System.Math.Min(System.Math.Max(bound1, bound2), value));

        /// <summary>Scale factor from one unit system to another (only metres and millimetres are used here).</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => UnitsPerMeter(to) / UnitsPerMeter(from);

        private static double UnitsPerMeter(UnitSystem unit) => unit switch
        {
            UnitSystem.Millimeters => 1000.0,
            UnitSystem.Centimeters => 100.0,
            UnitSystem.Meters => 1.0,
            UnitSystem.Kilometers => 0.001,
            UnitSystem.Inches => 1000.0 / 25.4,
            UnitSystem.Feet => 1000.0 / 304.8,
            _ => 1.0,
        };
    }

    /// <summary>
    /// This enum has only seven unit systems, while RhinoCommon's UnitSystem also has others, such
    /// as microns and miles, that this stub cannot name.
    /// </summary>
    public enum UnitSystem
    {
        None = 0,
        Millimeters = 2,
        Centimeters = 3,
        Meters = 4,
        Kilometers = 5,
        Inches = 8,
        Feet = 9,
    }
}
