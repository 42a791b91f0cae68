using System.Net;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Storage;
using Miravex.PcCare.Licensing;

namespace Miravex.PcCare.Tests.Licensing;

public sealed class LicenseServiceTests : IDisposable
{
    private const string Key = "OAK-XWNQ8-K6V2M-ABCDE-FGHJK-MNPQR";

    private readonly TempFolder _temp = new();
    private readonly AppPaths _paths;
    private readonly LicenseServer _server = new();
    private readonly TokenSigner _signer = new();
    private readonly FakeSession _session = new(null);

    public LicenseServiceTests() => _paths = new AppPaths(_temp.Path);

    public void Dispose()
    {
        _signer.Dispose();
        _temp.Dispose();
    }

    private LicenseService Service() => new(
        new LicenseApiClient(new HttpClient(_server), "https://licence.test/api/"),
        new LicenseStateStore(_paths, new QuietLog()),
        new LicenseTokenVerifier(_signer.PublicKeyPem),
        new FakeDevice(), new QuietLog(), "1.0.0", account: _session);

    [Fact]
    public async Task Without_a_key_or_session_the_tools_stay_locked_and_no_call_is_made()
    {
        var service = Service();
        var gate = new EntitlementToolAccess(service);

        Assert.Equal(SubscriptionStatus.Locked, await service.CheckAsync(default));
        Assert.False(gate.IsUnlocked);
        Assert.Throws<ToolsLockedException>(() => gate.Demand(ToolArea.Cleanup));
        Assert.False(service.View.IsSubscriber);
        var restore = await service.RestoreAccessAsync();
        Assert.Equal("sign_in_required", restore.ErrorCode);
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task A_refusal_reads_as_locked_and_a_failed_check_as_unknown()
    {
        _session.SessionToken = "session-1";
        var service = Service();

        Assert.Equal(SubscriptionStatus.Locked, await service.CheckAsync(default));
        Assert.Equal(("account/activate", "Bearer session-1"), (_server.Requests[0].Path, _server.Requests[0].Auth));
        Assert.Equal("no_subscription", service.View.Status);
        Assert.False(new EntitlementToolAccess(service).IsUnlocked);

        // Network, server and session failures are "couldn't check", never "expired".
        _server.Answer = _ => throw new HttpRequestException("offline");
        Assert.Equal(SubscriptionStatus.Unknown, await service.CheckAsync(default));
        _server.Answer = _ => LicenseServer.Json(HttpStatusCode.ServiceUnavailable, "{}");
        Assert.Equal(SubscriptionStatus.Unknown, await service.CheckAsync(default));
        _server.Answer = _ => LicenseServer.Json(HttpStatusCode.Forbidden, """{"error":"payment_pending","message":"Waiting."}""");
        Assert.Equal(SubscriptionStatus.ActivationPending, await service.CheckAsync(default));
        Assert.False(service.Current.IsSubscriber);
    }

    [Fact]
    public async Task A_refusal_sent_as_401_is_recorded_and_keeps_the_tools_locked()
    {
        _session.SessionToken = "session-1";
        _server.Answer = _ => LicenseServer.Json(HttpStatusCode.Unauthorized, """{"error":"license_revoked","message":"Revoked."}""");
        var service = Service();

        Assert.Equal(ApiFailureKind.Unauthorized, (await service.RefreshAsync()).Failure);
        Assert.False(new EntitlementToolAccess(service).IsUnlocked);
        Assert.Equal("license_revoked", service.View.Status);
    }

    [Fact]
    public async Task A_refused_key_shows_the_servers_message_and_saves_nothing()
    {
        var service = Service();

        var malformed = await service.ActivateAsync("not a key");
        Assert.Equal("invalid_key_format", malformed.ErrorCode);
        Assert.Empty(_server.Requests);

        var result = await service.ActivateAsync(Key.Replace("-", " ").ToLowerInvariant());
        Assert.Equal((ApiFailureKind.Rejected, "license_not_found", "No licence matches that key."),
            (result.Failure, result.ErrorCode, result.Message));
        Assert.Contains($"\"licenseKey\":\"{Key}\"", _server.Requests.Single().Body);
        Assert.False(File.Exists(_paths.LicenseFile));
        Assert.False(service.HasCredential);
        Assert.False(service.View.HasLicenseKey);
    }

    [Fact]
    public async Task A_2xx_whose_token_is_not_signed_by_the_shipped_key_grants_nothing()
    {
        using var other = new TokenSigner();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var forged = other.Sign(new { v = 1, lid = "l", dev = new FakeDevice().DeviceHash, st = "active", plan = "month", iat = now, exp = now + 86400 });
        _server.Answer = _ => LicenseServer.Json(HttpStatusCode.OK,
            $$$"""{"token":"{{{forged}}}","license":{"status":"active","cancelAtPeriodEnd":false,"devicesUsed":1,"maxDevices":1}}""");
        var service = Service();

        var result = await service.ActivateAsync(Key);

        Assert.Equal((ApiFailureKind.Server, "token_invalid"), (result.Failure, result.ErrorCode));
        Assert.False(File.Exists(_paths.LicenseFile));
        Assert.False(service.Current.IsSubscriber);
    }
}

public sealed class LicenseApiClientTests
{
    [Fact]
    public async Task Failures_map_to_the_kind_the_callers_test()
    {
        var server = new LicenseServer();
        var client = new LicenseApiClient(new HttpClient(server), "https://licence.test/api/");
        var cases = new (Func<string, HttpResponseMessage> Answer, ApiFailureKind Kind, string? Code, string Message)[]
        {
            (_ => LicenseServer.Json(HttpStatusCode.NotFound, """{"error":"license_not_found","message":"Unknown key."}"""), ApiFailureKind.Rejected, "license_not_found", "Unknown key."),
            (_ => new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("<html>") }, ApiFailureKind.Rejected, null, "The Miravex server returned an error (400)."),
            (_ => LicenseServer.Json(HttpStatusCode.Unauthorized, "{}"), ApiFailureKind.Unauthorized, null, "The Miravex server returned an error (401)."),
            (_ => LicenseServer.Json(HttpStatusCode.Forbidden, """{"error":"sign_in_required","message":"Sign in again."}"""), ApiFailureKind.SessionExpired, "sign_in_required", "Sign in again."),
            (_ => LicenseServer.Json(HttpStatusCode.TooManyRequests, "{}"), ApiFailureKind.Server, null, "Too many attempts. Please wait a minute and try again."),
            (_ => LicenseServer.Json(HttpStatusCode.BadGateway, "{}"), ApiFailureKind.Server, null, "The Miravex server returned an error (502)."),
            (_ => LicenseServer.Json(HttpStatusCode.OK, "null"), ApiFailureKind.Server, null, "The Miravex server sent an empty response."),
            (_ => throw new HttpRequestException("down"), ApiFailureKind.Network, null, "PC Care couldn't reach the Miravex server. Check your internet connection and try again."),
        };

        foreach (var (answer, kind, code, message) in cases)
        {
            server.Answer = answer;
            var result = await client.GetAccountAsync("s", default);
            Assert.Equal((kind, code, message), (result.Failure, result.ErrorCode, result.Message));
        }
        Assert.All(server.Requests, r => Assert.Equal(("account/me", "Bearer s"), (r.Path, r.Auth)));
    }

    [Fact]
    public async Task Plans_need_an_id_and_a_display_and_are_read_from_either_envelope()
    {
        var server = new LicenseServer();
        var client = new LicenseApiClient(new HttpClient(server), "https://licence.test/api/");
        const string plan = """{"planId":"monthly","name":"Monthly","amount":500,"currency":"usd","interval":"month","intervalCount":1,"display":"$5/month","renewal":"r","cancellation":"c","taxMayApply":false}""";

        server.Answer = _ => LicenseServer.Json(HttpStatusCode.OK, plan);
        Assert.Equal("monthly", Assert.Single((await client.GetPlansAsync(default)).Value!).PlanId);
        server.Answer = _ => LicenseServer.Json(HttpStatusCode.OK, $$"""{"plans":[{{plan}},{{plan.Replace("monthly", "yearly")}}]}""");
        Assert.Equal(2, (await client.GetPlansAsync(default)).Value!.Count);
        server.Answer = _ => LicenseServer.Json(HttpStatusCode.OK, plan.Replace("\"$5/month\"", "\"\""));
        Assert.Equal(ApiFailureKind.Server, (await client.GetPlansAsync(default)).Failure);
    }
}

public sealed class LicenseTokenVerifierTests
{
    [Fact]
    public void Only_a_signed_current_token_for_this_device_and_version_passes()
    {
        using var signer = new TokenSigner();
        using var verifier = new LicenseTokenVerifier(signer.PublicKeyPem);
        var device = new FakeDevice().DeviceHash;
        var now = DateTimeOffset.UtcNow;
        string Token(int v = 1, string? dev = null, long? exp = null) => signer.Sign(new
        {
            v, lid = "lic-1", dev = dev ?? device, st = "active", plan = "month",
            iat = now.ToUnixTimeSeconds(), exp = exp ?? now.AddDays(3).ToUnixTimeSeconds(),
        });

        var good = verifier.Verify(Token(), device, now);
        Assert.Equal(TokenCheck.Valid, good.Result);
        Assert.True(good.Payload!.GrantsAccess);
        // Five minutes of clock skew are allowed past the expiry, not more.
        Assert.Equal(TokenCheck.Valid, verifier.Verify(Token(exp: now.AddMinutes(-4).ToUnixTimeSeconds()), device, now).Result);
        Assert.Equal(TokenCheck.Expired, verifier.Verify(Token(exp: now.AddMinutes(-6).ToUnixTimeSeconds()), device, now).Result);
        Assert.Equal(TokenCheck.WrongDevice, verifier.Verify(Token(dev: DeviceIdentity.HashV2("other")), device, now).Result);
        Assert.Equal(TokenCheck.UnsupportedVersion, verifier.Verify(Token(v: 2), device, now).Result);

        var parts = Token().Split('.');
        var payload = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(parts[0].Replace('-', '+').Replace('_', '/') + new string('=', (4 - parts[0].Length % 4) % 4)));
        var tampered = TokenSigner.Encode(System.Text.Encoding.UTF8.GetBytes(payload.Replace("\"month\"", "\"year\"")));
        Assert.Equal(TokenCheck.BadSignature, verifier.Verify(tampered + "." + parts[1], device, now).Result);
        using var stranger = new TokenSigner();
        Assert.Equal(TokenCheck.BadSignature, verifier.Verify(stranger.Sign(new { v = 1, dev = device, exp = now.AddDays(1).ToUnixTimeSeconds() }), device, now).Result);
        Assert.Equal(TokenCheck.Malformed, verifier.Verify("no-dot-here", device, now).Result);
        Assert.Equal(TokenCheck.Malformed, verifier.Verify(null, device, now).Result);
    }
}

public sealed class AccountServiceTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public async Task Sign_up_input_is_checked_here_and_a_refused_start_signs_nobody_in()
    {
        var server = new LicenseServer
        {
            Answer = _ => LicenseServer.Json(HttpStatusCode.Forbidden, """{"error":"registration_unavailable","message":"Registration is closed."}"""),
        };
        var paths = new AppPaths(_temp.Path);
        var accounts = new AccountService(new LicenseApiClient(new HttpClient(server), "https://licence.test/api/"),
            new AccountStateStore(paths, new QuietLog()), new QuietLog(), appVersion: "1.0.0");

        async Task<string?> Start(string email, string? name, string? phone, string? age = null) =>
            (await accounts.StartAsync(AccountMode.Register, email, name, phone, default, age)).ErrorCode;

        Assert.Equal("invalid_email", await Start("name@example", "Ann", "+442079460958"));
        Assert.Equal("invalid_name", await Start("a@b.co", "   ", "+442079460958"));
        Assert.Equal("invalid_name", await Start("a@b.co", new string('x', 101), "+442079460958"));
        Assert.Equal("invalid_phone", await Start("a@b.co", "Ann", "+44 20 79x"));
        Assert.Equal("phone_required", await Start("a@b.co", "Ann", " "));
        Assert.Equal("invalid_age_group", await Start("a@b.co", "Ann", "+442079460958", "teen"));
        Assert.Equal("invalid_code", (await accounts.VerifyAsync("a@b.co", "12 34", null, null, default)).ErrorCode);
        Assert.Empty(server.Requests);

        var refused = await accounts.StartAsync(AccountMode.Register, "  ann@example.com ", "Ann   Lee", "0044 (20) 7946-0958", default, "50_or_older");
        Assert.Equal(("registration_unavailable", "Registration is closed."), (refused.ErrorCode, refused.Message));
        var sent = System.Text.Json.JsonDocument.Parse(server.Requests.Single().Body).RootElement;
        Assert.Equal(["register", "ann@example.com", "Ann Lee", "+442079460958", "50_or_older"],
            new[] { "mode", "email", "name", "phone", "ageGroup" }.Select(f => sent.GetProperty(f).GetString()));
        Assert.False(accounts.IsSignedIn);
        Assert.False(File.Exists(paths.AccountFile));
        Assert.Equal("50 or older", AgeGroups.Label("50_or_older"));
    }

    [Fact]
    public void Phone_numbers_join_the_picked_calling_code_to_the_local_number()
    {
        var gb = PhoneNumbers.DefaultFor("GB");
        Assert.Equal("+442079460958", PhoneNumbers.Compose(gb, "(020) 7946-0958"));
        Assert.Equal("+390612345678", PhoneNumbers.Compose(PhoneNumbers.DefaultFor("IT"), "06 1234 5678"));
        Assert.Equal("+12025550199", PhoneNumbers.Compose(PhoneNumbers.DefaultFor("US"), "1 202 555 0199"));
        Assert.Equal("+33123456789", PhoneNumbers.Compose(gb, "0033 1 23 45 67 89"));
        Assert.Equal("", PhoneNumbers.Compose(gb, "  "));
        Assert.Null(PhoneNumbers.Compose(gb, "020 CALL ME"));
        Assert.Null(PhoneNumbers.Compose(gb, "12"));
    }
}
