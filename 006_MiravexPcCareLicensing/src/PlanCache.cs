using System.Text.Json;
using Miravex.PcCare.Core.Storage;

namespace Miravex.PcCare.Licensing;

/// <summary>
/// The plan labels from the last server fetch, kept on disk so the paid buttons can label
/// themselves. Display metadata — plain JSON, nothing in it affects entitlements. A cache in which
/// any entry lacks a display string is not used (<see cref="Read"/> then returns nothing).
/// </summary>
public sealed class PlanCache
{
    /// <summary>
    /// Labels fetched 90 days or more before "now" are ignored, so stale pricing text isn't shown
    /// indefinitely.
    /// </summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(90);

    private readonly string _path;

    public PlanCache(AppPaths paths) => _path = paths.PlanFile;

    public IReadOnlyList<PlanInfo> Read(DateTimeOffset now)
    {
        try
        {
            if (!File.Exists(_path)) return Array.Empty<PlanInfo>();
            var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(_path));
            // A null entry, missing list or empty list all read as no labels.
            if (entry?.Plans is not { Count: > 0 } plans) return new List<PlanInfo>();
            if (now - entry.FetchedAt >= MaxAge) return new List<PlanInfo>();
            // All or nothing: one entry without a display string discards the whole list so
            // buttons are never partly labelled.
            return plans.All(p => !string.IsNullOrWhiteSpace(p.Display)) ? plans : new List<PlanInfo>();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return Array.Empty<PlanInfo>(); // labels are optional; a corrupt cache reads as empty
        }
    }

    /// <summary>
    /// Records the caller's "now", not file time, so age checks in Read use the same clock the
    /// caller supplies.
    /// </summary>
    public void Write(IReadOnlyList<PlanInfo> plans, DateTimeOffset now) =>
        AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(new Entry(plans.ToList(), now)));

    private sealed record Entry(List<PlanInfo> Plans, DateTimeOffset FetchedAt);
}
