// Stand-in for RhinoWindows (Rhino can't be had here): the panel control that hosts a WPF
// element inside Rhino's dock panel. Rhino's docking UI can't run here, so it shows nothing.
using System.Windows;

namespace RhinoWindows.Controls
{
    public class WpfElementHost
    {
        public WpfElementHost(FrameworkElement element)
        {
        }
    }
}
