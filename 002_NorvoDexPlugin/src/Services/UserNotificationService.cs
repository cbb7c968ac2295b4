/*
 * Adapter that forwards warning, error and info messages with their titles to the matching
 * PopupUtils call. Other services then depend on an interface instead of the popup helper.
 */
using NorvoDex.Plugin.Services.Abstraction;

namespace NorvoDex.Plugin.Services
{
    /// <summary>
    /// Rhino adapter for plugin-owned user notifications.
    /// </summary>
    public sealed class UserNotificationService : IUserNotificationService
    {
        public void ShowWarning(string message, string title) => PopupUtils.ShowWarning(message, title);

        public void ShowError(string message, string title) => PopupUtils.ShowError(message, title);

        public void ShowInfo(string message, string title) => PopupUtils.ShowInfo(message, title);
    }
}
