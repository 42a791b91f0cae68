using System.Text.Json;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Storage;

namespace Miravex.PcCare.Messaging;

/// <summary>
/// The id and token the messaging server issued to this installation. Sent as
/// <c>Authorization: PcCare-Installation {InstallationId}.{Token}</c>.
/// </summary>
public sealed record InstallationIdentity(string InstallationId, string Token);

/// <summary>
/// The installation identity in its own small JSON file, apart from the licence file. A missing
/// or unreadable file loads as "not registered" (logged).
/// </summary>
public sealed class InstallationIdentityStore : IInstallationIdentityStore
{
    private readonly string _path;
    private readonly IAppLog _log;

    public InstallationIdentityStore(string path, IAppLog log)
    {
        _path = path;
        _log = log;
    }

    public InstallationIdentity? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var identity = JsonSerializer.Deserialize<InstallationIdentity>(File.ReadAllText(_path));
            return string.IsNullOrEmpty(identity?.InstallationId) || string.IsNullOrEmpty(identity.Token) ? null : identity;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log.Warn($"The installation ID couldn't be read; a new one will be requested. ({ex.GetType().Name})");
            return null;
        }
    }

    public void Save(InstallationIdentity identity) =>
        AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(identity));

    public void Delete()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
