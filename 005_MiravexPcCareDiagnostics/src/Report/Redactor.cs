using System.Net;
using System.Text.RegularExpressions;

namespace Miravex.PcCare.Diagnostics.Report;

/// <summary>What the user chose to replace in a saved report.</summary>
/// <remarks>
/// An option is switched on or off on its own. The account's contact details and email addresses
/// are replaced whatever these options say.
/// </remarks>
public sealed record RedactionOptions(
    bool Usernames,
    bool PersonalPaths,
    bool ComputerNames,
    bool IpAddresses)
{
    /// <summary>Everything is replaced.</summary>
    public static readonly RedactionOptions All = new(true, true, true, true);

    /// <summary>Nothing is replaced.</summary>
    public static readonly RedactionOptions None = new(false, false, false, false);
}

/// <summary>The names and paths this PC is known by, which a report should have replaced.</summary>
/// <param name="UserNames">Account names to replace.</param>
/// <param name="ProfilePaths">Personal folder paths for the signed-in account.</param>
/// <param name="ComputerNames">Names this PC goes by on a network.</param>
public sealed record RedactionContext(
    IReadOnlyList<string> UserNames,
    IReadOnlyList<string> ProfilePaths,
    IReadOnlyList<string> ComputerNames)
{
    /// <summary>The PC Care account's display name.</summary>
    public string? AccountName { get; init; }

    /// <summary>The PC Care account's email address.</summary>
    public string? AccountEmail { get; init; }

    /// <summary>The PC Care account's phone number.</summary>
    public string? AccountPhone { get; init; }

    /// <summary>What this PC is known as: the signed-in user's name, profile folder and network names.</summary>
    public static RedactionContext ForThisPc()
    {
        // The Windows name is always present, even when the DNS lookups below fail.
        var computerNames = new List<string> { Environment.MachineName };
        try
        {
            // On a domain network the name other machines see can differ from what Windows says.
            var hostName = Dns.GetHostName();
            computerNames.Add(hostName);
            // The resolved name is often the fully qualified one, e.g. the short host name plus
            // the domain suffix.
            computerNames.Add(Dns.GetHostEntry(hostName).HostName);
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException)
        {
            // No network stack or no network: the Windows name is still there.
        }

        return new RedactionContext(
            [Environment.UserName],
            [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)],
            computerNames);
    }
}

/// <summary>Replaces personal information in a saved report with stable tokens.</summary>
/// <remarks>
/// This works on the text it is given; it cannot find personal information inside the free text of an
/// event message, so the caller always shows the caveat when redaction is on. Tokens are stable, so one
/// name appearing twice becomes the same token twice and the report still reads coherently.
/// </remarks>
public sealed class Redactor
{
    /// <summary>The account running PC Care.</summary>
    public const string UserToken = "<user>";

    /// <summary>A personal folder path.</summary>
    public const string ProfileToken = "%USERPROFILE%";

    /// <summary>A machine name.</summary>
    public const string ComputerToken = "<computer>";

    /// <summary>An IPv4 address.</summary>
    public const string Ipv4Token = "<IPv4 address>";

    /// <summary>An IPv6 address.</summary>
    public const string Ipv6Token = "<IPv6 address>";

    /// <summary>The PC Care account's display name.</summary>
    public const string AccountNameToken = "<account name>";

    /// <summary>An email address.</summary>
    public const string EmailToken = "<email address>";

    /// <summary>The PC Care account's phone number.</summary>
    public const string PhoneToken = "<phone number>";

    private readonly RedactionContext _context;

    /// <summary>
    /// The lazy 1-64 branch takes a folder name with spaces up to the next backslash; the second
    /// branch covers a bare name at the end of a path and stops at whitespace, comma, semicolon or
    /// quote.
    /// </summary>
    private static readonly Regex s_usersFolder =
        new(@"(?<drive>[A-Za-z]:\\Users\\)(?:[^\\/:*?""<>|\r\n]{1,64}?(?=\\)|[^\\/:*?""<>|\s,;']+)", RegexOptions.IgnoreCase);

    /// <summary>
    /// The lookarounds stop a match inside a longer dotted number such as a version string;
    /// out-of-range parts are rejected later by parsing.
    /// </summary>
    private static readonly Regex s_ipv4Candidate =
        new(@"(?<![\d.])(?:\d{1,3}\.){3}\d{1,3}(?!\.?\d)");

    private static readonly Regex s_emailAddress =
        new(@"[A-Za-z0-9._%+'-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}");

    /// <summary>
    /// The lookahead demands two colons, so a time like 12:30 is not taken as an address.
    /// </summary>
    private static readonly Regex s_ipv6Candidate =
        new(@"(?<![0-9A-Fa-f:])(?=[0-9A-Fa-f:]*:[0-9A-Fa-f:]*:)[0-9A-Fa-f:]{2,}(?:\.\d{1,3}){0,3}(?:%[0-9A-Za-z]+)?(?![0-9A-Fa-f:])");

    /// <summary>Create a redactor for the given names and paths.</summary>
    public Redactor(RedactionContext context)
    {
        _context = context;
    }

    /// <summary>Replace the account's contact details and any email address, then what the options select.</summary>
    /// <remarks>The account's email, phone and name are replaced under every option set.</remarks>
    public string Redact(string text, RedactionOptions options)
    {
        if (!string.IsNullOrWhiteSpace(_context.AccountEmail))
        {
            // A literal match, case-insensitive, before the general email pattern, so the
            // account's address becomes the token even when that pattern would not match it.
            text = Regex.Replace(text, Regex.Escape(_context.AccountEmail.Trim()),
                EmailToken, RegexOptions.IgnoreCase);
        }

        // Any other email address (attribution lines, event messages) is still removed.
        text = s_emailAddress.Replace(text, EmailToken);

        if (!string.IsNullOrWhiteSpace(_context.AccountPhone))
        {
            // The phone number as the account stores it.
            var phone = _context.AccountPhone.Trim();
            // The exact stored form goes first; otherwise the digit pass below would leave a stray
            // '+' before the token.
            text = text.Replace(phone, PhoneToken, StringComparison.Ordinal);

            // Event text can carry the number with the leading '+' left off.
            var digitsOnly = phone.TrimStart('+');
            // Numbers shorter than seven digits are skipped, since short digit runs such as event
            // IDs or ports would be replaced too.
            if (digitsOnly.Length >= 7)
            {
                text = Regex.Replace(
                    text,
                    @"(?<!\d)" + Regex.Escape(digitsOnly) + @"(?!\d)",
                    PhoneToken);
            }
        }

        var accountName = _context.AccountName;
        // A one-letter name is skipped; it would match single letters across the report.
        if (accountName is not null && accountName.Trim().Length >= 2)
        {
            text = Regex.Replace(text,
                @"(?<![\p{L}\p{N}_])" + Regex.Escape(accountName.Trim()) + @"(?![\p{L}\p{N}_])",
                AccountNameToken, RegexOptions.IgnoreCase);
        }

        if (options.PersonalPaths)
        {
            // Longest first, so a path that contains another is replaced whole instead of leaving
            // a tail behind the shorter match.
            foreach (var path in _context.ProfilePaths.Where(p => !string.IsNullOrWhiteSpace(p)).OrderByDescending(p => p.Length))
            {
                // A literal match, trailing separator dropped so the path also matches inside a line.
                text = Regex.Replace(text, Regex.Escape(path.TrimEnd('\\')), ProfileToken.Replace("$", "$$"), RegexOptions.IgnoreCase);
            }

            // Any other account's folder is a personal path just the same.
            text = s_usersFolder.Replace(text, match => match.Groups["drive"].Value + UserToken);
        }

        if (options.Usernames)
        {
            // Paths run before names, so a name inside the profile path is already gone with the
            // path instead of leaving a broken path around the user token.
            foreach (var name in _context.UserNames.Where(u => u.Length >= 2).OrderByDescending(u => u.Length))
            {
                text = Regex.Replace(text, @"(?<![\p{L}\p{N}_])" + Regex.Escape(name) + @"(?![\p{L}\p{N}_])",
                    UserToken, RegexOptions.IgnoreCase);
            }
        }

        if (options.ComputerNames)
        {
            // Distinct drops the same name given twice in different case, e.g. MachineName and
            // GetHostName often agree; the fully qualified name is longer and so replaced first,
            // before its short form would split it.
            foreach (var name in _context.ComputerNames.Where(c => c.Length >= 2).Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderByDescending(c => c.Length))
            {
                // '-' also counts as part of a word here, since computer names often contain
                // hyphens and a name must not match inside a longer hyphenated one.
                text = Regex.Replace(text, @"(?<![\p{L}\p{N}_-])" + Regex.Escape(name) + @"(?![\p{L}\p{N}_-])",
                    ComputerToken, RegexOptions.IgnoreCase);
            }
        }

        if (options.IpAddresses)
        {
            // IPv6 first: its candidate pattern can swallow an embedded dotted quad, which the IPv4
            // pass then still catches in anything left.
            text = s_ipv6Candidate.Replace(text,
                match => IsRedactableIp(match.Value, AddressFamilyFilter.V6) ? Ipv6Token : match.Value);
            text = s_ipv4Candidate.Replace(text,
                match => IsRedactableIp(match.Value, AddressFamilyFilter.V4) ? Ipv4Token : match.Value);
        }

        return text;
    }

    // A candidate is only an address when .NET can parse it, family matches the pass, and it is not
    // loopback or unspecified (a network listener's "all interfaces" placeholder).
    private enum AddressFamilyFilter
    {
        V4,
        V6,
    }

    private static bool IsRedactableIp(string candidate, AddressFamilyFilter family)
    {
        if (!IPAddress.TryParse(candidate, out var address))
        {
            return false;
        }

        var isV6 = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
        if (isV6 != (family == AddressFamilyFilter.V6))
        {
            return false;
        }

        // Loopback and the all-interfaces address say nothing about the PC or its network, so they
        // are left readable in listening rows.
        return !IPAddress.IsLoopback(address)
            && !address.Equals(IPAddress.Any)
            && !address.Equals(IPAddress.IPv6Any);
    }
}
