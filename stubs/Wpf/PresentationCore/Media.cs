// Runtime-only stand-in for WPF (PresentationCore) under Mono, which has no WPF: colours and the
// solid brush that the cargo ports carry, and the geometry that the lashing pattern icons parse, as
// plain values (nothing is drawn). Never referenced at compile time; see PresentationCore.csproj.
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);
    }

    /// <summary>A plain object, so brushes compare by reference as in WPF (Mono's Freezable, a
    /// DependencyObject, throws from Equals, which Port.Color's setter calls).</summary>
    public abstract class Brush
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) => Color = color;

        public Color Color { get; set; }
    }

    /// <summary>Path data is kept unread: no icon is drawn here.</summary>
    public class Geometry
    {
        public static Geometry Parse(string source) => new();
    }
}
