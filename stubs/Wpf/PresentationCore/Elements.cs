// Runtime-only stand-in for WPF (PresentationCore) under Mono, which has no WPF: the base element
// types that the plug-in's views derive from, so that they load (nothing is drawn). Never referenced
// at compile time; see PresentationCore.csproj.
namespace System.Windows.Media
{
    public abstract class Visual : DependencyObject
    {
    }
}

namespace System.Windows
{
    public class UIElement : Media.Visual
    {
        /// <summary>Nothing is ever on screen here.</summary>
        public bool IsVisible => false;
    }
}
