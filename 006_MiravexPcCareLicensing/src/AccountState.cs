using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Storage;

namespace Miravex.PcCare.Licensing;

/// <summary>
/// Who's signed in on this PC: a session token and the account it belongs to, plus the in-memory
/// trial snapshot. This object lives in <see cref="AccountStateStore"/>'s DPAPI-protected file.
/// </summary>
public sealed record AccountState
{
    /// <summary>
    /// Default instance with every member null; Save treats it as signed out and deletes the file
    /// rather than writing it.
    /// </summary>
    public static readonly AccountState Empty = new();

    /// <summary>The opaque bearer token, or <c>null</c> when nobody is signed in on this PC.</summary>
    public string? SessionToken { get; init; }

    /// <summary>The signed-in account (display fields as the server last reported them).</summary>
    public AccountProfile? Profile { get; init; }

    /// <summary>When the current session began (for the "Signed in as …" line).</summary>
    public DateTimeOffset? SignedInAt { get; init; }

    /// <summary>
    /// The account's trial, as the server last reported it — display only, re-fetched on every
    /// account fetch. <c>null</c> while signed out or before the first server answer.
    /// </summary>
    public TrialInfo? Trial { get; init; }
}

/// <summary>On-disk account across app restarts.</summary>
public interface IAccountStateStore
{
    AccountState Load();
    void Save(AccountState state);
}

/// <summary>
/// The session token kept in a small DPAPI-protected file for the current Windows user.
/// A corrupt or unreadable file loads as "signed out" (logged); nothing is guessed.
/// </summary>
public sealed class AccountStateStore : IAccountStateStore
{
    /// <summary>
    /// Extra entropy ties the protected blob to this purpose; changing this string makes every
    /// existing file unreadable, so users land signed out.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("Miravex.PcCare.Account.v1");

    private readonly string _path;
    private readonly IAppLog _log;

    public AccountStateStore(AppPaths paths, IAppLog log)
    {
        _path = paths.AccountFile;
        _log = log;
    }

    /// <summary>
    /// Never throws for a missing, malformed, foreign-user or tampered file: each case yields Empty
    /// so startup can't fail on account data.
    /// </summary>
    public AccountState Load()
    {
        try
        {
            if (!File.Exists(_path)) return AccountState.Empty;
            var envelope = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(_path));
            if (envelope is null || string.IsNullOrEmpty(envelope.Protected)) return AccountState.Empty;
            // CurrentUser scope means only the same Windows user can decrypt; another user's or a
            // copied file raises CryptographicException and loads as Empty.
            var secret = ProtectedData.Unprotect(
                Convert.FromBase64String(envelope.Protected), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AccountState>(secret) ?? AccountState.Empty;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                                     or System.Security.Cryptography.CryptographicException or FormatException)
        {
            _log.Warn($"Account details couldn't be read; treating this PC as signed out. ({ex.GetType().Name})");
            return AccountState.Empty;
        }
    }

    public void Save(AccountState state)
    {
        // A state with neither token nor profile is a sign-out, so the file is removed instead of
        // persisting an empty envelope.
        if (state.SessionToken is null && state.Profile is null)
        {
            if (File.Exists(_path)) File.Delete(_path);
            return;
        }
        var json = JsonSerializer.SerializeToUtf8Bytes(state);
        var envelope = new Envelope(Version: 1,
            Protected: Convert.ToBase64String(ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser)));
        // Written atomically so a crash mid-save can't leave a half-written file that would later
        // load as signed out.
        AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(envelope));
    }

    /// <summary>The versioned on-disk wrapper around the protected payload.</summary>
    private sealed record Envelope(int Version, string? Protected);
}
