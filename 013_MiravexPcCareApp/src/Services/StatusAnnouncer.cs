using Miravex.PcCare.App.Mvvm;
using System.Windows;
using System.Windows.Threading;

namespace Miravex.PcCare.App.Services;

/// <summary>
/// A single, polite status line that the whole window shares. Tray-only operations (quiet
/// scans, alarms, background checks) report here instead of raising a modal dialog, while
/// their detail stays in the activity log. Messages are shown by default; turning off
/// <see cref="ShowMessages"/> keeps only the latest message without showing it. Every message
/// is also reported through <see cref="Announced"/>.
/// </summary>
public sealed class StatusAnnouncer : ObservableObject
{
    /// <summary>How long the line is shown after the latest message.</summary>
    public static readonly TimeSpan ShowFor = TimeSpan.FromSeconds(5);

    private string _message = "";
    private bool _isShown;
    private DispatcherTimer? _timer;

    /// <summary>The most recent message.</summary>
    public string Message
    {
        get => _message;
        private set => Set(ref _message, value);
    }

    /// <summary>Whether the window is currently allowed to show the message.</summary>
    public bool IsShown
    {
        get => _isShown;
        private set => Set(ref _isShown, value);
    }

    /// <summary>
    /// Whether messages are shown at all. On by default; off keeps the shell quiet.
    /// </summary>
    public bool ShowMessages { get; set; } = true;

    /// <summary>Raised every time a message is published, shown or quiet.</summary>
    public event EventHandler? Announced;

    /// <summary>
    /// Announces a message. With <see cref="ShowMessages"/> it is shown (when non-empty),
    /// otherwise it only refreshes <see cref="Message"/> without showing anything.
    /// </summary>
    public void Announce(string message)
    {
        // A blank message is recorded but never shown, even when ShowMessages is on.
        Publish(message, ShowMessages && !string.IsNullOrWhiteSpace(message));
    }

    /// <summary>
    /// Records the message without showing it; a message that is showing is hidden.
    /// </summary>
    public void AnnounceQuietly(string message) => Publish(message, show: false);

    private void Publish(string message, bool show)
    {
        Message = message;
        // Set before the event so handlers of Announced read the new Message and IsShown together.
        IsShown = show;
        Announced?.Invoke(this, EventArgs.Empty);

        // With no running application there is no dispatcher to time the hide, so a shown message
        // stays shown until the next publish.
        if (!show || Application.Current?.Dispatcher is not { } dispatcher)
        {
            return;
        }

        // One timer, restarted by every shown message.
        _timer ??= new DispatcherTimer(ShowFor, DispatcherPriority.Background,
            (_, _) =>
            {
                // Stop first: a DispatcherTimer keeps ticking every ShowFor until stopped, so
                // hiding once per message depends on it.
                _timer!.Stop();
                IsShown = false;
            }, dispatcher);

        // Stop then Start restarts the full ShowFor interval, so a burst of messages keeps the
        // line up five seconds after the last one.
        _timer.Stop();
        _timer.Start();
    }
}
