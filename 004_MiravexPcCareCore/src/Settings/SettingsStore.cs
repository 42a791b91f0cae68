/*
 * Holds the one AppSettings instance read from the settings file when the store is built. Callers
 * change that instance in place and call Save, which writes the whole object as indented JSON
 * through AtomicFile and then raises Saved.
 */
using System.Text.Json;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Storage;

namespace Miravex.PcCare.Core.Settings;

/// <summary>Loads the settings file once; Save writes it atomically and raises Saved.</summary>
public sealed class SettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _file;
    private readonly IAppLog _log;

    public SettingsStore(AppPaths paths, IAppLog log)
    {
        _file = paths.SettingsFile;
        _log = log;
        Current = Load();
    }

    public AppSettings Current { get; }

    public event EventHandler? Saved;

    public void Save()
    {
        AtomicFile.WriteAllText(_file, JsonSerializer.Serialize(Current, Options));
        // Saved fires only after the write returns, so an exception from the write reaches the
        // caller and no handler runs.
        Saved?.Invoke(this, EventArgs.Empty);
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_file))
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_file), Options) ?? new AppSettings();
            }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            _log.Warn($"Settings couldn't be read ({e.GetType().Name}); the defaults are used.");
        }

        return new AppSettings();
    }
}
