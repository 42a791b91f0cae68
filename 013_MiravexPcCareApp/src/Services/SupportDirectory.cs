using System.IO;
using System.Text.Json;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Messaging;
using Miravex.PcCare.Reminders.Scheduling;

namespace Miravex.PcCare.App.Services;

/// <summary>
///     The support line as it's actually being shown. The built-in config's number is what everything
///     starts from, but a signed server response can replace it, and the replacement is saved so it
///     survives a restart. Everything that shows support details reads through here so there's
///     one definition of "is support configured".
/// </summary>
public sealed class SupportDirectory : ObservableObject
{
    /// <summary>
    /// The built-in product configuration stays the fallback for schedule, additional help, owner
    /// and email, even after a server update.
    /// </summary>
    private readonly ProductConfiguration product;
    private readonly string file;
    private readonly IAppLog log;
    private SupportPhoneConfiguration current;

    public SupportDirectory(ProductConfiguration product, AppPaths paths, IAppLog log)
    {
        this.product = product;
        file = paths.SupportFile;
        this.log = log;
        // A saved copy, if it is readable and has a displayable number, wins over the built-in
        // number. Otherwise the app starts from the built-in one.
        current = ReadSaved() ?? product.SupportPhone;
    }

    /// <summary>
    ///     What the rest of the app is reading right now: the built-in number, or one that's been saved
    ///     since the last signed response.
    /// </summary>
    public SupportPhoneConfiguration Current => current;

    /// <summary>The number to show, formatted the way the person answering expects it read.</summary>
    public string? Phone => current.DisplayNumber;

    public bool HasPhone => Phone is not null;

    /// <summary>Who answers, falling back to the publisher for support config that only carried a number.</summary>
    public string Owner => string.IsNullOrWhiteSpace(current.Owner) ? product.PublisherName : current.Owner;

    /// <summary>The business-hours line under the number.</summary>
    public string Hours => string.IsNullOrWhiteSpace(current.Hours)
        ? "Business hours (Eastern Time)" : current.Hours;

    public string Scope => string.IsNullOrWhiteSpace(current.Scope)
                                       ? "Help with installing, signing in, your subscription and using " +
                                         "Miravex PC Care's tools."
                                       : current.Scope;

    /// <summary>"Support is included" or the additional-fee label, as the server said, and nothing else.</summary>
    public string? ChargesText => current.ChargesText;

    /// <summary>When a support call can actually be answered; falls back to the built-in schedule.</summary>
    public SupportSchedule Schedule => current.Schedule ?? product.SupportPhone.Schedule;

    /// <summary>
    /// Commercial off-hours answering and follow-up, independent of app subscription support.
    /// </summary>
    public AdditionalHelpConfiguration AdditionalHelp => current.AdditionalHelp ?? product.SupportPhone.AdditionalHelp;

    public bool AppSupportFree => current.Free;

    public string Email => product.SupportEmail;

    /// <summary>The reminder body: "call … for help" when there's a number, "email support" otherwise.</summary>
    public string ReminderBody
    {
        get
        {
            string? phone = Phone;
            return phone is null
                ? $"Email our support team at {Email}."
                : ReminderTexts.SupportBody(phone);
        }
    }

    public event EventHandler? Changed;

    /// <summary>
    ///     Applies a number the portal returned, saving it if it's actually different. Only call this on a
    ///     signed response: the transport alone isn't enough to trust what's in the body.
    /// </summary>
    public void Apply(SupportConfigDto? server)
    {
        // A null or unverified response changes nothing. Verification is the only gate before the
        // stored details get replaced.
        if (server is not { Verified: true })
        {
            return;
        }

        SupportPhoneConfiguration next = new()
        {
            Number = server.Phone,
            Verified = true,
            Owner = server.Owner,
            Hours = server.Hours,
            Scope = server.Scope,
            Free = server.Free,
            Charges = server.Charges,
            Schedule = server.Schedule is { } schedule
                ? new SupportSchedule
                    {
                        TimeZone = schedule.TimeZone, Days = schedule.Days.ToArray(), Opens = schedule.Opens,
                        Closes = schedule.Closes,
                    }
                : current.Schedule,
            AdditionalHelp = server.AdditionalHelp is { } extra
                ? new AdditionalHelpConfiguration
                {
                    Enabled = extra.Enabled,
                    Heading = extra.Heading,
                    Description = extra.Description,
                    Charges = extra.Charges,
                }
                : current.AdditionalHelp,
        };

        // A response that would leave no number to show is ignored. Comparing the serialized forms
        // means an identical response saves nothing and raises no events.
        if (next.DisplayNumber is null || JsonSerializer.Serialize(next) == JsonSerializer.Serialize(current))
        {
            return;
        }

        // Memory is updated before the save, so a failed write still shows the new details for
        // this session. They just won't survive a restart.
        current = next;
        try
        {
            AtomicFile.WriteAllText(file, JsonSerializer.Serialize(next));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Warn($"Support details couldn't be saved ({e.GetType().Name}).");
        }

        // Everything derived from the support details changes with them.
        Raise(nameof(Current), nameof(Phone), nameof(HasPhone), nameof(Owner), nameof(Hours),
              nameof(Scope), nameof(ChargesText), nameof(ReminderBody), nameof(Schedule), nameof(AdditionalHelp),
              nameof(AppSupportFree));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private SupportPhoneConfiguration? ReadSaved()
    {
        try
        {
            if (!File.Exists(file))
            {
                return null;
            }

            var saved = JsonSerializer.Deserialize<SupportPhoneConfiguration>(File.ReadAllText(file));
            // A saved file without a displayable number is treated as absent. The built-in number
            // is used instead.
            return saved?.DisplayNumber is null ? null : saved;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt or unreadable file just falls back to the built-in details.
            return null;
        }
    }
}
