/*
 * Hooks the dispatcher, unobserved task and app domain exception events so unexpected errors are
 * logged, and recoverable ones also produce a single error dialog. Install and Dispose share the
 * _isInstalled flag, so handlers are attached at most once and detached once. Non-fatal dispatcher
 * exceptions and all unobserved task exceptions are marked handled or observed, then logged and
 * passed to NotifyUser. App domain exceptions are only logged. The _isNotificationOpen flag lets
 * only one dialog be pending or open at a time.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using NorvoDex.Plugin.Services.Abstraction;
using NorvoDex.Rhino.Utils;

namespace NorvoDex.Plugin.Services
{
    /// <summary>
    /// Records Ellarix-owned UI exceptions and presents one recoverable notification.
    /// </summary>
    public sealed class UiExceptionHandler : IDisposable
    {
        private const string ErrorTitle = "NorvoDex";
        private const string ErrorMessage =
            "The current action was stopped because an unexpected error occurred. " +
            "The error has been logged.";
        private const int MaxDetailMessageLength = 600;

        private readonly IUserNotificationService _userNotificationService;
        /// <summary>
        /// Captured at construction: the WPF application's dispatcher when one exists, otherwise
        /// the constructing thread's dispatcher. NotifyUser shows dialogs on this dispatcher.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private int _isInstalled;
        /// <summary>
        /// Holds 1 while a dialog is shown or queued. Faults arriving during that time are logged
        /// but get no dialog of their own.
        /// </summary>
        private int _isNotificationOpen;

        public UiExceptionHandler(IUserNotificationService userNotificationService)
        {
            _userNotificationService = userNotificationService;
            _dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        }

        public void Install()
        {
            // CompareExchange makes a second Install, even from another thread, return without
            // subscribing twice.
            if (Interlocked.CompareExchange(ref _isInstalled, 1, 0) != 0)
            {
                return;
            }

            try
            {
                _dispatcher.UnhandledException += OnDispatcherUnhandledException;
                TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
                AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            }
            catch
            {
                // If a subscription throws, Dispose detaches all three handlers and resets the
                // flag before the exception is rethrown.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // Exchange to 0 lets only the first Dispose after an Install unsubscribe. A repeated
            // call, or one with no Install, returns here.
            if (Interlocked.Exchange(ref _isInstalled, 0) == 0)
            {
                return;
            }

            _dispatcher.UnhandledException -= OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException -= OnAppDomainUnhandledException;
        }

        private void OnDispatcherUnhandledException(
            object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            if (IsFatal(e.Exception))
            {
                // Never suppress process-critical failures. Record them as fatal and let
                // the runtime apply its normal handling.
                Logger.Error("Fatal UI exception. The process may terminate.", e.Exception, true);
                return;
            }

            // Marking the event handled stops WPF from passing the exception on as unhandled.
            e.Handled = true;
            HandleException(e.Exception, "Unhandled UI exception.");
        }

        private void OnUnobservedTaskException(
            object sender,
            UnobservedTaskExceptionEventArgs e)
        {
            e.SetObserved();
            HandleException(e.Exception, "Unobserved task exception.");
        }

        private void OnAppDomainUnhandledException(
            object sender,
            UnhandledExceptionEventArgs e)
        {
            // No dialog here, only a log entry. It uses the Exception itself when it is one,
            // otherwise the string form of the thrown object.
            if (e.ExceptionObject is Exception exception)
            {
                Logger.Error("Fatal unhandled exception. The process may terminate.", exception, false);
                return;
            }

            Logger.Error(
                $"Fatal unhandled exception. The process may terminate. " +
                $"Exception object: {e.ExceptionObject}",
                null,
                false);
        }

        private void HandleException(Exception exception, string logMessage)
        {
            try
            {
                Logger.Error(logMessage, exception, false);
                NotifyUser(exception);
            }
            catch (Exception notificationException)
            {
                // Do not let diagnostics or notification failures mask the original event
                // or destabilize Rhino's command/event processing.
                Logger.Error("Failed while handling an unhandled UI exception.", notificationException, true);
            }
        }

        private void NotifyUser(Exception exception)
        {
            // Only the caller that flips the flag from 0 to 1 continues. Others return at once,
            // and HandleException has already logged their exception.
            if (Interlocked.CompareExchange(ref _isNotificationOpen, 1, 0) != 0)
            {
                return;
            }

            var message = BuildUserMessage(exception);

            void ShowNotification()
            {
                try
                {
                    _userNotificationService.ShowError(message, ErrorTitle);
                }
                finally
                {
                    // Allows a later fault to be reported after the user dismisses
                    // the current dialog, while still collapsing nested duplicates.
                    Interlocked.Exchange(ref _isNotificationOpen, 0);
                }
            }

            // During dispatcher shutdown no dialog is shown, and the flag is reset so it cannot
            // stay stuck at 1.
            if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
            {
                Interlocked.Exchange(ref _isNotificationOpen, 0);
                return;
            }

            // On the dispatcher thread the dialog is shown synchronously. From other threads it is
            // queued with BeginInvoke, and the flag stays set until it has run.
            if (_dispatcher.CheckAccess())
            {
                ShowNotification();
                return;
            }

            try
            {
                _dispatcher.BeginInvoke(new Action(ShowNotification), DispatcherPriority.Normal);
            }
            catch
            {
                // If queuing fails, the flag is cleared before rethrowing, and HandleException
                // then logs that failure.
                Interlocked.Exchange(ref _isNotificationOpen, 0);
                throw;
            }
        }

        private static string BuildUserMessage(Exception exception)
        {
            var displayException = GetDisplayException(exception);
            var detail = displayException.Message?.Trim();

            if (string.IsNullOrWhiteSpace(detail))
            {
                return ErrorMessage;
            }

            return ErrorMessage + Environment.NewLine + Environment.NewLine + TrimDetailMessage(detail);
        }

        private static Exception GetDisplayException(Exception exception)
        {
            if (exception is AggregateException aggregateException)
            {
                // An AggregateException wrapping another aggregate that wraps an IOException
                // yields the IOException after flattening. An empty aggregate falls back to
                // itself.
                return aggregateException.Flatten().InnerExceptions.FirstOrDefault() ?? aggregateException;
            }

            return exception.GetBaseException();
        }

        /// <summary>
        /// Checks the unwrapped exception, so an OutOfMemoryException inside a wrapper still counts
        /// as fatal.
        /// </summary>
        private static bool IsFatal(Exception exception)
        {
            // Boundary UI handlers must not make CLR integrity/resource failures recoverable.
            var displayException = GetDisplayException(exception);
            return displayException is OutOfMemoryException ||
                   displayException is StackOverflowException ||
                   displayException is AccessViolationException ||
                   displayException is AppDomainUnloadedException;
        }

        private static string TrimDetailMessage(string message)
        {
            if (message.Length <= MaxDetailMessageLength)
            {
                return message;
            }

            // Example: an 800-character message becomes its first 600 characters followed by three
            // dots.
            return message.Substring(0, MaxDetailMessageLength) + "...";
        }
    }
}
