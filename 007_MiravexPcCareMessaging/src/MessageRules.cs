using System;
using System.Collections.Generic;
using System.Linq;

namespace Miravex.PcCare.Messaging;

/// <summary>What a message may point at.</summary>
public static class MessageRules
{
    /// <summary>
    /// True only for an absolute https address whose host is one of <paramref name="allowedHosts"/>
    /// (case-insensitive). <c>app:</c> destinations are handled by the caller before this check.
    /// </summary>
    public static bool IsAllowedDestination(string destination, IReadOnlyCollection<string> allowedHosts) =>
        Uri.TryCreate(destination, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && allowedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
}
