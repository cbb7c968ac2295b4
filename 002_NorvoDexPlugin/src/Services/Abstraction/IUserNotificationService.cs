namespace NorvoDex.Plugin.Services.Abstraction;

/// <summary>
/// Shows warnings, errors and information to the user, each with a message and a title.
/// </summary>
public interface IUserNotificationService
{
    void ShowWarning(string message, string title);

    void ShowError(string message, string title);

    void ShowInfo(string message, string title);
}
