using System.Diagnostics;
using System.IO.Pipes;
using Miravex.PcCare.Notifications;
using Miravex.PcCare.Reminders;

namespace Miravex.PcCare.App.Services;

/// <summary>
/// The commands a toast click, the <c>miravex-pccare:</c> protocol or a second start of the program
/// bring, and how they reach the instance that is already running: one command per connection, as its
/// <see cref="Of"/> string, over a pipe only this user in this Windows session can open.
/// </summary>
public static class ProtocolMessages
{
    /// <summary>Held by the running instance for as long as it runs; one per Windows session.</summary>
    public const string InstanceMutexName = "Local\\MiravexPcCare-App";

    private static readonly string PipeName = "MiravexPcCare-App-" + Process.GetCurrentProcess().SessionId;

    /// <summary>The form a command travels in: its name, so renaming a value breaks older builds.</summary>
    public static string Of(ProtocolCommand command) => command.ToString();

    /// <summary>The command a received line names; <see cref="ProtocolCommand.None"/> for anything else.</summary>
    public static ProtocolCommand Parse(string? body) =>
        Enum.TryParse(body, out ProtocolCommand command) && Enum.IsDefined(command) ? command : ProtocolCommand.None;

    /// <summary>
    /// The command behind a toast or protocol address (ReminderNotifications, LowStorageAlertService). An
    /// address this build doesn't know, or any other argument, just opens the window.
    /// </summary>
    public static ProtocolCommand FromUri(string argument)
    {
        if (!Uri.TryCreate(argument, UriKind.Absolute, out var uri) || uri.Scheme != AppRegistration.ProtocolScheme)
        {
            return ProtocolCommand.OpenApp;
        }

        return (uri.Host + uri.AbsolutePath.TrimEnd('/')) switch
        {
            "premium" => ProtocolCommand.ShowPremium,
            "restore-access" => ProtocolCommand.RestoreAccess,
            "review-cleanup" => ProtocolCommand.ReviewCleanup,
            "snooze-cleanup" => ProtocolCommand.SnoozeCleanup,
            "reminders-off/cleanup" => ProtocolCommand.TurnOffCleanupReminders,
            "reminders-off/support" => ProtocolCommand.TurnOffSupportReminders,
            "support" => ProtocolCommand.ShowSupport,
            "settings/cleanup-reminders" => ProtocolCommand.ShowCleanupReminderSettings,
            "settings/trial-notices" => ProtocolCommand.ShowTrialNoticeSettings,
            "settings/offers" => ProtocolCommand.ShowOfferSettings,
            _ => ProtocolCommand.OpenApp,
        };
    }

    /// <summary>Hands the command to the running instance; false when none answered within two seconds.</summary>
    public static bool TrySend(ProtocolCommand command)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(2000);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(Of(command));
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Takes commands from later starts until cancelled. Started on the UI thread, so
    /// <paramref name="received"/> runs there.
    /// </summary>
    public static async Task ListenAsync(Action<ProtocolCommand> received, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(cancellationToken);
                using var reader = new StreamReader(pipe);
                received(Parse(await reader.ReadLineAsync(cancellationToken)));
            }
            catch (IOException)
            {
                // A sender that went away mid-message; wait for the next one.
            }
        }
    }
}
