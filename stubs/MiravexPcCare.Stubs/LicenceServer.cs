// Stands in for the Miravex licence/account server (the calls of 006 LicenseApiClient). It refuses
// every call with a 4xx and the {"error","message"} body the client reads: never a 2xx, which would
// have to carry a signed licence token, and never a 5xx or 429, which the app reads as "status
// unavailable" rather than "no access".
namespace Miravex.PcCare.Stubs;

public static class LicenceServer
{
    /// <summary>Path, status, error code and message for each call the client makes.</summary>
    private static readonly (string Path, int Status, string Error, string Message)[] Refusals =
    [
        ("claim", 404, "license_not_found", "No purchase is waiting for this PC."),
        ("activate", 404, "license_not_found", "That license key wasn't found."),
        ("deactivate", 404, "license_not_found", "That license key wasn't found."),
        ("portal", 403, "portal_unavailable", "The billing portal isn't available."),
        ("checkout", 403, "checkout_unavailable", "Purchases aren't available."),
        ("plan", 403, "plans_unavailable", "Plan prices aren't available."),
        ("account/start", 403, "registration_unavailable", "Accounts aren't available."),
        ("account/verify", 403, "registration_unavailable", "Accounts aren't available."),
        ("account/me", 403, "sign_in_required", "Please sign in first."),
        ("account/update", 403, "sign_in_required", "Please sign in first."),
        ("account/signout", 403, "sign_in_required", "Please sign in first."),
        ("account/activate", 403, "no_subscription", "This account has no subscription."),
        ("account/deactivate", 403, "sign_in_required", "Please sign in first."),
        ("account/portal", 403, "sign_in_required", "Please sign in first."),
    ];

    public static void MapLicenceServer(this WebApplication app)
    {
        foreach (var (path, status, error, message) in Refusals)
            app.MapMethods("/" + path, ["GET", "POST"], () => Results.Json(new { error, message }, statusCode: status));
        // Anything else (a call this list doesn't know) is refused the same way.
        app.MapFallback(() => Results.Json(new { error = "not_found", message = "Unknown call." }, statusCode: 404));
    }
}
