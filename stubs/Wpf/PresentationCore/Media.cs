// Runtime-only stand-in for WPF (PresentationCore) under Mono, which has no WPF: colours and the
// solid brush that the cargo ports carry, as plain values (nothing is drawn). Never referenced at
// compile time; see PresentationCore.csproj.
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

    public abstract class Brush : Freezable
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) => Color = color;

        public Color Color { get; set; }

        protected override Freezable CreateInstanceCore() => new SolidColorBrush(Color);
    }
}
