namespace Miravex.PcCare.Diagnostics.Events;

/// <summary>
/// Plain-words guidance for one known kind of event (its <see cref="WindowsEventEntry.Key"/>),
/// shown beside the event as Windows recorded it.
/// </summary>
public sealed record EventGuidance(string Summary, IReadOnlyList<GuidanceLink> Links);

/// <summary>A Microsoft help page about the event.</summary>
public sealed record GuidanceLink(string Title, string Url);
