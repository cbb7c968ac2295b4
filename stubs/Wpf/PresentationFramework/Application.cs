// Runtime-only stand-in for WPF (PresentationFramework) under Mono, which has no WPF: the
// application object, message boxes and the element types that classes on the load path derive
// from or hold. There is no WPF application here (Current is null) and no XAML is read; a message
// box writes to the console and answers its first button. Never referenced at compile time; see
// PresentationFramework.csproj.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        public static Application? Current => null;

        /// <summary>A view's InitializeComponent: its XAML is not read here, so the view stays empty
        /// (its named elements stay null and no handlers are connected).</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
        }
    }

    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4,
    }

    public enum MessageBoxImage
    {
        None = 0,
        Error = 16,
        Question = 32,
        Warning = 48,
        Information = 64,
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7,
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine($"[{icon}] {caption}: {messageBoxText}");
            return button == MessageBoxButton.OK || button == MessageBoxButton.OKCancel ? MessageBoxResult.OK : MessageBoxResult.Yes;
        }
    }

    public class FrameworkElement : UIElement
    {
        public object? DataContext { get; set; }
    }

    /// <summary>A window type so that classes holding one load; nothing is shown.</summary>
    public class Window : Controls.ContentControl
    {
        public event EventHandler? Closed;

        public bool Activate() => false;

        /// <summary>Nothing is shown; the window never closes, so Closed is not raised.</summary>
        public void Show()
        {
        }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
    }

    public class ContentControl : Control
    {
    }

    public class UserControl : ContentControl
    {
    }
}
