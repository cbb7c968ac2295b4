/*
 * Shows modal OK message boxes for warnings, errors and information, and moves the call onto the
 * WPF UI thread when it comes from another thread. The three public methods differ only in the
 * icon they pass. Show trims the text and falls back to the default title when the given title is
 * blank.
 */
using System.Windows;
using System.Windows.Threading;

namespace NorvoDex.Plugin.Services;

public static class PopupUtils
{
    private const string DefaultTitle = "NorvoDex";

    public static void ShowWarning(string message, string title = DefaultTitle)
    {
        Show(message, title, MessageBoxImage.Warning);
    }

    public static void ShowError(string message, string title = DefaultTitle)
    {
        Show(message, title, MessageBoxImage.Error);
    }

    public static void ShowInfo(string message, string title = DefaultTitle)
    {
        Show(message, title, MessageBoxImage.Information);
    }

    private static void Show(string message, string title, MessageBoxImage image)
    {
        // Blank messages show nothing, so callers can pass empty text without an empty box
        // appearing.
        if (string.IsNullOrWhiteSpace(message))
            return;

        // Without a WPF Application there is no dispatcher, and the box is shown on the calling
        // thread.
        Dispatcher uiDispatcher = Application.Current?.Dispatcher;

        // CheckAccess is true on the UI thread; other threads go through the dispatcher, and
        // Invoke blocks them until the box is dismissed.
        if (uiDispatcher is null || uiDispatcher.CheckAccess())
        {
            MessageBox.Show(
                message.Trim(),
                string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim(),
                MessageBoxButton.OK,
                image);
        }
        else
        {
            // The Delegate overload (not Invoke<T>(Func<T>, ...)) is the one Mono's WindowsBase has too.
            uiDispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                MessageBox.Show(
                    message.Trim(),
                    string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim(),
                    MessageBoxButton.OK,
                    image)));
        }
    }
}
