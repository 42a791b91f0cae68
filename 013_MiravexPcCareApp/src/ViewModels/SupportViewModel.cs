/*
 * Drives the Help page: it turns the support directory's phone, email, hours, charges and optional
 * extra-help block into display strings, and offers commands to email, copy the number, start a
 * call and toggle daily support reminders. A change raised by the directory, the reminder settings
 * or the plan goes through OnUi to RaiseAll, which re-raises the derived properties and re-queries
 * command availability. The copy and call commands can run only while HasPhone is true, and each
 * command reports its outcome through the status announcer. CallFallback holds the text shown
 * after a failed call and is cleared after a successful call and on each visit.
 */
using System.Windows;
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Reminders.Scheduling;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>The customer's route to our team: one phone number, what it covers, and how much it costs.</summary>
public sealed class SupportViewModel : PageViewModel
{
    public const string Heading = "Need help with Miravex PC Care?";

    private readonly SupportDirectory _support;
    private readonly ReminderStore _reminders;
    private readonly PlanStatus _plan;
    private readonly IShellService _shell;
    private readonly StatusAnnouncer _status;
    private readonly ProductConfiguration _product;
    private string? _callFallback;

    public SupportViewModel(SupportDirectory support, ReminderStore reminders, PlanStatus plan, IShellService shell, StatusAnnouncer status, ProductConfiguration product)
    {
        _support = support;
        _reminders = reminders;
        _plan = plan;
        _shell = shell;
        _status = status;
        _product = product;
        // The properties read the directory, settings and plan live each time, so one shared
        // refresh covers any of the three sources.
        _support.Changed += (_, _) => OnUi(RaiseAll);
        _reminders.SettingsChanged += (_, _) => OnUi(RaiseAll);
        _plan.Changed += (_, _) => OnUi(RaiseAll);

        EmailCommand = new RelayCommand(() =>
        {
            // The subject is percent-escaped for the mailto link; if the shell can't open it, the
            // address is announced so the customer can still write.
            if (!_shell.OpenUrl(new Uri($"mailto:{_support.Email}?subject=" + Uri.EscapeDataString("Miravex PC Care support"))))
                _status.Announce($"Your email app couldn't be opened. Write to {_support.Email}.");
        });
        CopyNumberCommand = new RelayCommand(() =>
        {
            // Phone is checked again here because the can-execute test only looks at HasPhone.
            if (_support.Phone is not { } number) return;
            try { Clipboard.SetText(number); _status.Announce("Support number copied."); }
            catch (System.Runtime.InteropServices.COMException) { _status.Announce("The number couldn't be copied. Please try again."); }
        }, () => _support.HasPhone);
        CallCommand = new RelayCommand(() =>
        {
            if (_support.Phone is not { } number) return;
            if (_shell.StartCall(number))
            {
                // A successful call clears fallback text left over from an earlier failed attempt.
                CallFallback = null;
                _status.Announce($"Opening your calling app with {number}.");
            }
            else
            {
                // The number is included in the text itself, so the message is still useful both
                // on screen and when announced.
                CallFallback = $"This PC has no app set up for phone calls. Call {number} from your phone, or copy the number.";
                _status.Announce(CallFallback);
            }
        }, () => _support.HasPhone);
        ToggleRemindersCommand = new RelayCommand(() =>
        {
            // The toggle starts from the effective value, so an unset preference on an unpaid PC,
            // shown as on, is stored as an explicit false, and from then on the plan no longer
            // decides it.
            var on = !SupportRemindersOn;
            _reminders.ChangeSettings(s => s with { SupportReminders = on });
            _status.Announce(on ? "Daily support reminders turned on." : "Daily support reminders turned off.");
        });
    }

    public override bool RequiresToolAccess => false;
    public override string Title => "Help";
    public override string Subtitle => "Talk to our support team.";
    public override string Glyph => "\uE897";
    public override string? Group => "Account";

    /// <summary>
    /// When there is no number this returns placeholder text, so code that needs the real number
    /// reads _support.Phone instead.
    /// </summary>
    public string Phone => _support.Phone ?? "Not available right now";
    public bool HasPhone => _support.HasPhone;
    public string Owner => _support.Owner;
    public string Hours => _support.Hours;
    public string Scope => _support.Scope;
    public string Charges => _support.ChargesText;
    public string Email => _support.Email;
    public string Intro => _support.Phone is { } number ? ReminderTexts.SupportBody(number) : $"Email our support team at {_support.Email}.";
    public string Availability => "Support is available whether or not your trial or subscription is active. PC Care never calls anyone for you, and it never shows this number because of something it found on your PC.";
    /// <summary>
    /// A missing block counts as disabled, and the block stays hidden without a phone number even
    /// when it is enabled.
    /// </summary>
    public bool ShowOtherProblems => _support.AdditionalHelp is { Enabled: true } && _support.HasPhone;
    /// <summary>
    /// Null or empty heading text falls back to the default, but whitespace-only text is kept as it
    /// is.
    /// </summary>
    public string OtherProblemsHeading => string.IsNullOrEmpty(_support.AdditionalHelp?.Heading) ? "Need help with other computer problems?" : _support.AdditionalHelp!.Heading!;
    public string OtherProblemsDescription => string.IsNullOrEmpty(_support.AdditionalHelp?.Description) ? "Talk to our team about troubleshooting your computer." : _support.AdditionalHelp!.Description!;
    public string CallLabel => _support.Phone is { } number ? $"Call {number}" : "Call";
    /// <summary>
    /// Configured charges are trimmed and followed by a space, then one of two fixed sentences is
    /// appended depending on AppSupportFree; for example "$20 per call " plus the free-support
    /// sentence, while missing or empty charges add nothing.
    /// </summary>
    public string OtherProblemsCost => (_support.AdditionalHelp?.Charges is { Length: > 0 } charges ? charges.Trim() + " " : "")
        + (_support.AppSupportFree ? "Separate from help with the PC Care app, which is free. If other troubleshooting has a charge, we tell you the cost before you agree to anything."
            : "Separate from help with the PC Care app. If other troubleshooting has a charge, we tell you the cost before you agree to anything.");

    public string BusinessLine => $"{_support.Owner} · {_support.Hours}";
    /// <summary>Read when the page is shown rather than build time, so it stays right through a long session.</summary>
    public string? OutsideHoursText => _support.Schedule?.IsOutsideHours(DateTimeOffset.UtcNow) == true ? "Outside support hours right now. You can copy the number for later." : null;
    /// <summary>Why the call couldn't start, in plain words with the number to use instead. Null while it's fine.</summary>
    public string? CallFallback { get => _callFallback; private set => Set(ref _callFallback, value); }
    public ICommand CallCommand { get; }
    public override Task OnNavigatedToAsync()
    {
        // A call failure message from an earlier visit is dropped, so the page opens without it.
        CallFallback = null;
        Raise("OutsideHoursText");   // time passes between visits
        return Task.CompletedTask;
    }

    /// <summary>Whether daily support reminders are on. Defaults on for a PC that isn't paid and off once it is.</summary>
    public bool SupportRemindersOn => _reminders.Settings.SupportReminders ?? _plan.IsUnpaid;
    public string RemindersButtonText => SupportRemindersOn ? "Turn off support reminders" : "Turn on daily support reminders";

    public ICommand EmailCommand { get; }
    public ICommand CopyNumberCommand { get; }
    public ICommand ToggleRemindersCommand { get; }

    private void RaiseAll()
    {
        Raise(nameof(Phone), nameof(HasPhone), nameof(Owner), nameof(Hours), nameof(Scope), nameof(Charges), nameof(Intro), nameof(SupportRemindersOn), nameof(RemindersButtonText), nameof(ShowOtherProblems), nameof(OtherProblemsHeading), nameof(OtherProblemsDescription), nameof(CallLabel), nameof(OtherProblemsCost), nameof(BusinessLine), nameof(OutsideHoursText));
        // After the property notices, this makes WPF re-run the can-execute tests, so the copy and
        // call commands follow HasPhone.
        CommandManager.InvalidateRequerySuggested();
    }
}
