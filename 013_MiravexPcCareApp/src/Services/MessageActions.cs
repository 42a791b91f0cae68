using Miravex.PcCare.App.ViewModels;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Messaging;

namespace Miravex.PcCare.App.Services;

/// <summary>Opens what a message's button points at: an app page, or an allowed web address.</summary>
public sealed class MessageActions
{
    private readonly NavigationRequests _navigation;
    private readonly IShellService _shell;
    private readonly IAppLog _log;
    private readonly IReadOnlyCollection<string> _allowedWebHosts;

    public MessageActions(NavigationRequests navigation, IShellService shell, IAppLog log, IReadOnlyCollection<string> allowedWebHosts)
    {
        _navigation = navigation;
        _shell = shell;
        _log = log;
        _allowedWebHosts = allowedWebHosts;
    }

    /// <summary>True when it opened something; false when the destination wasn't understood or nothing would take it. Web addresses are checked with <see cref="MessageRules.IsAllowedDestination"/> before anything is handed to the shell.</summary>
    public bool Open(string destination)
    {
        // Known app: destinations map to in-app pages or numbered settings sections and never
        // reach the shell.
        switch (destination)
        {
            case "app:premium": _navigation.Go<SubscriptionViewModel>(); return true;
            case "app:scan-clean": _navigation.Go<ScanCleanViewModel>(); return true;
            case "app:browser-cleanup": _navigation.Go<BrowserCleanupViewModel>(); return true;
            case "app:schedule": _navigation.Go<ScheduleViewModel>(); return true;
            case "app:history": _navigation.Go<HistoryViewModel>(); return true;
            case "app:check-my-pc": _navigation.Go<CheckMyPcViewModel>(); return true;
            case "app:support": _navigation.Go<SupportViewModel>(); return true;
            case "app:updates": _navigation.GoToSettings(SettingsHelpViewModel.UpdatesTab, null); return true;
            case "app:notifications": _navigation.GoToSettings(SettingsHelpViewModel.NotificationsTab, null); return true;
            case "app:help": _navigation.GoToSettings(SettingsHelpViewModel.HelpTab, null); return true;
            default:
                // The allow-list check runs before parsing, and anything that isn't an absolute
                // URI is still rejected, so only approved, well-formed addresses are opened.
                if (MessageRules.IsAllowedDestination(destination, _allowedWebHosts) && Uri.TryCreate(destination, UriKind.Absolute, out var url))
                    return _shell.OpenUrl(url);
                // The destination itself is not logged, only the fact that it was refused.
                _log.Warn("A message button with an unapproved destination was ignored.");
                return false;
        }
    }
}
