using System.Globalization;
namespace Miravex.PcCare.Security.Defender;
/// <summary>
/// Turns the properties <c>Get-MpComputerStatus</c> reports into <see cref="DefenderStatus"/>,
/// and decides what those properties mean.
/// </summary>
/// <remarks>
/// The decision about what Defender <b>is</b> lives here rather than in the status query.
/// The query's job is to ask a question and believe the answer; this class's job is to say
/// how much of the answer arrived and which mode it amounts to.
/// </remarks>
public static class DefenderStatusInterpreter
{
    /// <summary>Interprets a query outcome.</summary>
    /// <param name="properties">
    /// The reported properties, or <c>null</c> when the query produced none.
    /// </param>
    /// <param name="problem">
    /// Distinguishes "isn't installed" from "couldn't be asked" so the answer the person reads is true.
    /// </param>
    /// <param name="problemDetail">PowerShell's own words for the failure, for the support copy.</param>
    public static DefenderStatus Interpret(
        IReadOnlyDictionary<string, object?>? properties,
        StatusQueryProblem problem,
        string? problemDetail = null)
    {
        // A non-None problem wins even when some properties arrived, so a partial reading from a
        // failed query is never classified.
        if (properties is null || problem != StatusQueryProblem.None)
        {
            // Only NotInstalled and AccessDenied get their own wording; any other problem, or null
            // properties with no problem, falls to the generic sentence with PowerShell's detail
            // appended when there is one.
            string why = problem switch
            {
                StatusQueryProblem.NotInstalled
                    => "Windows didn't report Microsoft Defender Antivirus on this PC. It may have been " +
                       "removed, or this edition of Windows doesn't include it.",
                StatusQueryProblem.AccessDenied
                    => "Windows didn't allow PC Care to read Microsoft Defender's status.",
                _ => "Microsoft Defender's status couldn't be read"
                     + (problemDetail is null ? "." : $" ({problemDetail}).")
            };
            return DefenderStatus.Unavailable(why);
        }

        // These three readings decide the availability; the rest are only carried through for
        // display.
        Reading<string> mode = String(properties, "AMRunningMode");
        Reading<bool> antivirusEnabled = Bool(properties, "AntivirusEnabled");
        Reading<bool> serviceEnabled = Bool(properties, "AMServiceEnabled");

        DefenderAvailability availability = Classify(mode, antivirusEnabled, serviceEnabled);

        // Active and Unavailable leave Problem null here; an unread mode with nothing known still
        // classifies as Unavailable but carries no explanation.
        string? problemText = availability switch
        {
            DefenderAvailability.NotRunning =>
                "Microsoft Defender Antivirus isn't running as your antivirus. Windows turns it off " +
                "automatically when another antivirus product is installed, and an organization can " +
                "also turn it off. PC Care won't change that.",
            DefenderAvailability.Passive =>
                "Microsoft Defender Antivirus is in passive mode, so another product is your main " +
                "antivirus. Defender can still scan and report, but it doesn't remove or quarantine " +
                "what it finds.",
            DefenderAvailability.Unrecognized =>
                $"Microsoft Defender reported a mode PC Care doesn't recognise (\"{mode.Value}\"). " +
                "You can still ask it to scan; Defender decides what it can do.",
            _ => null
        };

        return new DefenderStatus(
            availability,
            mode,
            antivirusEnabled,
            serviceEnabled,
            RealTimeProtectionEnabled: Bool(properties, "RealTimeProtectionEnabled"),
            TamperProtected: Bool(properties, "IsTamperProtected"),
            SignatureVersion: String(properties, "AntivirusSignatureVersion"),
            SignaturesLastUpdated: Time(properties, "AntivirusSignatureLastUpdated"),
            LastQuickScanEnd: Time(properties, "QuickScanEndTime"),
            LastFullScanEnd: Time(properties, "FullScanEndTime"),
            ProductVersion: String(properties, "AMProductVersion"),
            Problem: problemText);
    }

    /// <summary>
    /// The decision that turns the mode and the service state into one answer.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A service reported as switched off means Defender isn't running, whatever the mode says.
    /// Otherwise the mode string decides: the passive spellings read as passive, and
    /// <c>Normal</c> reads as active unless <c>AntivirusEnabled</c> is known to be false.
    /// </para>
    /// <para>
    /// The mode string is empty when it couldn't be read. There, only a known-good antivirus
    /// and service state reads as active, a known-false antivirus state reads as not running,
    /// and anything else is <see cref="DefenderAvailability.Unavailable"/> rather than a guess.
    /// A mode not listed here is <see cref="DefenderAvailability.Unrecognized"/>.
    /// </para>
    /// </remarks>
    internal static DefenderAvailability Classify(
        Reading<string> mode, Reading<bool> antivirusEnabled, Reading<bool> serviceEnabled)
    {
        // Checked before the mode so a switched-off service overrides any mode string, including
        // "Normal" or a passive spelling.
        if (serviceEnabled.IsKnown && !serviceEnabled.Value)
        {
            return DefenderAvailability.NotRunning;
        }

        // Trimmed and upper-cased so " passive mode " and "Passive Mode" match the same case; a
        // null mode stays null and lands in the empty case.
        string? modeWord = mode.Value?.Trim().ToUpperInvariant();

        switch (modeWord)
        {
            case "NOT RUNNING":
                return DefenderAvailability.NotRunning;

            case "PASSIVE":
            case "PASSIVE MODE":
            case "SXS PASSIVE MODE":
            // EDR block mode counts as passive: Defender can scan but isn't the main antivirus.
            case "EDR BLOCK MODE":
                return DefenderAvailability.Passive;

            case "NORMAL":
                // "Normal" with the antivirus reported as switched off is not a running product.
                return antivirusEnabled.IsKnown && !antivirusEnabled.Value
                    ? DefenderAvailability.NotRunning
                    : DefenderAvailability.Active;

            // An unread key and a null or empty value both arrive here, since String gives Unknown
            // for a missing key and Of(null) for a null value.
            case "":
            case null:
                // Both flags must be known and true; one unread flag is enough to withhold Active.
                if (antivirusEnabled.IsKnown && antivirusEnabled.Value
                    && serviceEnabled.IsKnown && serviceEnabled.Value)
                {
                    return DefenderAvailability.Active;
                }

                if (antivirusEnabled.IsKnown && !antivirusEnabled.Value)
                {
                    return DefenderAvailability.NotRunning;
                }

                // Reached when nothing known says on or off, e.g. antivirus unread and service
                // unread or true with antivirus unread.
                return DefenderAvailability.Unavailable;

            default:
                // Any other non-empty word lands here, and CanScan still allows a scan for it.
                return DefenderAvailability.Unrecognized;
        }
    }

    /// <summary>
    /// Any value type is accepted through ToString, so a number or enum becomes its text.
    /// </summary>
    static Reading<string> String(IReadOnlyDictionary<string, object?> p, string name)
        => p.TryGetValue(name, out object? v) ? Reading<string>.Of(v?.ToString()) : Reading<string>.Unknown;

    /// <summary>
    /// Only a real bool counts; a string "True" or a number is Unknown rather than coerced.
    /// </summary>
    static Reading<bool> Bool(IReadOnlyDictionary<string, object?> p, string name)
        => p.TryGetValue(name, out object? v) && v is bool b ? Reading<bool>.Of(b) : Reading<bool>.Unknown;

    static Reading<DateTimeOffset?> Time(IReadOnlyDictionary<string, object?> p, string name)
    {
        // A missing key is Unknown, while a present null is a known "no time recorded", which the
        // text layer words differently.
        if (!p.TryGetValue(name, out object? v))
        {
            return Reading<DateTimeOffset?>.Unknown;
        }

        // A time without an offset is read as the PC's local time.
        return v switch
        {
            null => Reading<DateTimeOffset?>.Of(null),
            DateTimeOffset offset => Reading<DateTimeOffset?>.Of(offset),
            DateTime dt => Reading<DateTimeOffset?>.Of(new DateTimeOffset(dt)),
            string s => DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTimeOffset t)
                ? Reading<DateTimeOffset?>.Of(t)
                : Reading<DateTimeOffset?>.Unknown,
            _ => Reading<DateTimeOffset?>.Unknown
        };
    }
}
