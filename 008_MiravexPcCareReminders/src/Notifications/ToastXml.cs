/*
 * Turns a NotificationRequest into a Windows toast XML string. The title and body become the first
 * two text lines of a ToastGeneric binding, and an optional detail becomes a third. The toast and
 * each ordinary button launch their URI through protocol activation. A button whose URI equals
 * DismissUri is instead written with system activation and the argument "dismiss".
 */
using System.Xml.Linq;

namespace Miravex.PcCare.Reminders.Notifications;

public sealed record NotificationAction(string Label, string Uri)
{
    public const string DismissUri = "system:dismiss";
    /// <summary>
    /// The comparison is an exact ordinal string match, so a URI that differs only in letter case
    /// counts as a protocol action.
    /// </summary>
    public bool IsDismiss => Uri == DismissUri;
}

public sealed record NotificationRequest(
    string Tag,
    string Group,
    string Title,
    string Body,
    string? Detail,
    string LaunchUri,
    IReadOnlyList<NotificationAction> Actions,
    DateTimeOffset ExpiresAt,
    bool Silent = false,
    bool RequireInteraction = false);

/// <summary>
/// Toast XML whose body click and action buttons launch their URIs by protocol activation; a dismiss action
/// is handed to the system.
/// </summary>
public static class ToastXml
{
    public static string Build(NotificationRequest request)
    {
        var visual = new XElement("binding",
            new XAttribute("template", "ToastGeneric"),
            new XElement("text", request.Title),
            new XElement("text", request.Body));
        // A null, empty or whitespace-only detail is left out instead of becoming an empty third
        // line.
        if (!string.IsNullOrWhiteSpace(request.Detail))
        {
            visual.Add(new XElement("text", request.Detail));
        }

        var toast = new XElement("toast",
            new XAttribute("launch", request.LaunchUri),
            new XAttribute("activationType", "protocol"),
            new XElement("visual", visual));
        // a reminder toast stays on screen until the person acts on it.
        if (request.RequireInteraction)
        {
            toast.SetAttributeValue("scenario", "reminder");
        }

        // An empty action list adds no actions element at all.
        if (request.Actions.Count > 0)
        {
            toast.Add(new XElement("actions", request.Actions.Select(a => a.IsDismiss
                ? new XElement("action", new XAttribute("content", a.Label), new XAttribute("activationType", "system"), new XAttribute("arguments", "dismiss"))
                : new XElement("action", new XAttribute("content", a.Label), new XAttribute("activationType", "protocol"), new XAttribute("arguments", a.Uri)))));
        }

        if (request.Silent)
        {
            toast.Add(new XElement("audio", new XAttribute("silent", "true")));
        }

        // DisableFormatting returns the XML on one line with no indentation whitespace.
        return toast.ToString(SaveOptions.DisableFormatting);
    }
}
