/*
 * Tests UpdateService against an in-process HTTP handler that serves a manifest and installer
 * bytes, a signature verifier whose answer each test sets, and a fresh temp folder for downloads.
 * CheckAsync parses the manifest and offers it only when its version is newer than the running
 * 2.1.0 and its URL passes the checks. DownloadAndVerifyAsync then checks the scheme, host, any
 * redirect, the SHA-256 and the signer before keeping the file. Tests change the server or
 * signature settings for one case and put them back before the next.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Updates;

namespace Miravex.PcCare.Tests.Updates;

public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// The server returns exactly these bytes, so their SHA-256, in lowercase hex, is the hash a
    /// valid manifest must carry.
    /// </summary>
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ installer bytes");
    private static readonly string InstallerSha = Convert.ToHexStringLower(SHA256.HashData(Installer));

    /// <summary>
    /// Each test gets its own instance and so its own folder, which Dispose removes.
    /// </summary>
    private readonly TempFolder _temp = new();
    private readonly UpdateServer _server = new();
    private readonly FakeSignatures _signatures = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Builds a new service on every call so that it sees the current server and signature
    /// settings. The current version is 2.1.0, only updates.test is an allowed host, and the
    /// expected signer subject is contained in the verifier's default subject.
    /// </summary>
    private UpdateService Service(bool requireSigned = true) => new(
        new HttpClient(_server),
        new ProductConfiguration
        {
            ProductName = "Miravex PC Care", PublisherName = "Miravex", SubscriptionPlanName = "Premium",
            PriceSummary = "", TrialDays = 7, Plans = [], ApiBaseUrl = "https://api.test/", WebsiteUrl = "https://web.test/",
            PrivacyPolicyUrl = "https://web.test/privacy", TermsUrl = "https://web.test/terms", SupportEmail = "help@web.test",
            SupportPhone = new SupportPhoneConfiguration(), LicensePublicKeyPem = "",
            UpdateManifestUrl = "https://updates.test/manifest.json", AllowedUpdateHosts = ["updates.test"],
            RequireSignedUpdates = requireSigned, ExpectedUpdateSignerSubject = "O=Miravex",
        },
        _signatures, new QuietLog(), new Version(2, 1, 0), _temp.File("updates"));

    /// <summary>
    /// The defaults form a valid manifest: newer version, allowed HTTPS host, .exe file and the
    /// correct hash.
    /// </summary>
    private static UpdateManifest Manifest(string version = "2.2.0", string url = "https://updates.test/setup.exe", string? sha = null) =>
        new(version, url, sha ?? InstallerSha);

    [Fact]
    public async Task A_newer_valid_manifest_is_offered_and_anything_else_is_not()
    {
        // The placeholder is swapped for the real hash so the manifest passes the hash check.
        _server.Manifest = """{"version":"2.2.0","installerUrl":"https://updates.test/setup.exe","sha256":"SHA"}""".Replace("SHA", InstallerSha);
        var newer = await Service().CheckAsync();
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, newer.Status);
        Assert.Equal("2.2.0", newer.Manifest!.Version);

        // "2.1" is not treated as newer than 2.1.0 and "2.0.9" is older, so both give UpToDate
        // with no manifest.
        foreach (var version in new[] { "2.1", "2.0.9" })
        {
            _server.Manifest = _server.Manifest.Replace("2.2.0", version);
            var current = await Service().CheckAsync();
            Assert.Equal((UpdateCheckStatus.UpToDate, null), (current.Status, current.Manifest));
            // Restores the valid version so the next case changes only one thing.
            _server.Manifest = _server.Manifest.Replace(version, "2.2.0");
        }

        // Plain HTTP, a host that isn't allowed and a non-.exe file each fail the check.
        foreach (var broken in new[] { "http://updates.test/setup.exe", "https://mirror.test/setup.exe", "https://updates.test/setup.zip" })
        {
            _server.Manifest = _server.Manifest.Replace("https://updates.test/setup.exe", broken);
            Assert.Equal(UpdateCheckStatus.Failed, (await Service().CheckAsync()).Status);
            _server.Manifest = _server.Manifest.Replace(broken, "https://updates.test/setup.exe");
        }

        // With no manifest set, the server answers 404, and the check fails instead of throwing.
        _server.Manifest = null;
        Assert.Equal(UpdateCheckStatus.Failed, (await Service().CheckAsync()).Status);
    }

    [Fact]
    public async Task The_installer_is_kept_only_when_its_hash_host_and_signature_check_out()
    {
        // The file is named after the manifest's version, inside the "updates" folder.
        var path = await Service().DownloadAndVerifyAsync(Manifest(), null);
        Assert.Equal(_temp.File(Path.Combine("updates", "MiravexPcCare-Setup-2.2.0.exe")), path);
        Assert.Equal(Installer, File.ReadAllBytes(path));
        // Removed so that the later empty-folder assertion covers only the failing downloads.
        File.Delete(path);

        // A hash that doesn't match the installer's is rejected.
        await Assert.ThrowsAsync<UpdateVerificationException>(() => Service().DownloadAndVerifyAsync(Manifest(sha: new string('0', 64)), null));
        // The scheme and host rules are enforced again at download time, not only during the
        // check.
        await Assert.ThrowsAsync<UpdateVerificationException>(() => Service().DownloadAndVerifyAsync(Manifest(url: "http://updates.test/setup.exe"), null));
        await Assert.ThrowsAsync<UpdateVerificationException>(() => Service().DownloadAndVerifyAsync(Manifest(url: "https://mirror.test/setup.exe"), null));
        // The response now reports a different final URL, as a redirect would, and that is
        // rejected too.
        _server.RedirectTo = "https://mirror.test/setup.exe";
        await Assert.ThrowsAsync<UpdateVerificationException>(() => Service().DownloadAndVerifyAsync(Manifest(), null));
        _server.RedirectTo = null;

        // An unsigned file is rejected, and so is a valid signature from an unexpected subject.
        _signatures.Result = new SignatureCheck(false, null, "The file isn't digitally signed.");
        await Assert.ThrowsAsync<UpdateVerificationException>(() => Service().DownloadAndVerifyAsync(Manifest(), null));
        _signatures.Result = new SignatureCheck(true, "CN=Someone Else", "Signature is valid.");
        await Assert.ThrowsAsync<UpdateVerificationException>(() => Service().DownloadAndVerifyAsync(Manifest(), null));
        // Every rejected download must leave no file behind.
        Assert.Empty(Directory.GetFiles(_temp.File("updates")));

        // With signing switched off the signer isn't asked.
        Assert.True(File.Exists(await Service(requireSigned: false).DownloadAndVerifyAsync(Manifest(), null)));
    }

    /// <summary>Any HTTPS file host: serves the manifest and the installer, optionally "redirected".</summary>
    private sealed class UpdateServer : HttpMessageHandler
    {
        public string? Manifest { get; set; }
        public string? RedirectTo { get; set; }

        /// <summary>
        /// Answers by exact URL: the manifest only while it is set, the installer always, and 404
        /// for anything else.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var url = request.RequestUri!.ToString();
            var response = url switch
            {
                "https://updates.test/manifest.json" when Manifest is not null =>
                    new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Manifest, Encoding.UTF8, "application/json") },
                "https://updates.test/setup.exe" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) },
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            };
            // Setting RequestMessage to another request makes the response look as if it ended up
            // at RedirectTo.
            response.RequestMessage = RedirectTo is null ? request : new HttpRequestMessage(HttpMethod.Get, RedirectTo);
            return Task.FromResult(response);
        }
    }

    private sealed class FakeSignatures : ISignatureVerifier
    {
        /// <summary>
        /// The default subject contains the expected signer part, so downloads pass unless a test
        /// replaces this result.
        /// </summary>
        public SignatureCheck Result { get; set; } = new(true, "CN=Miravex Ltd, O=Miravex, C=GB", "Signature is valid.");

        /// <summary>
        /// Returns the set result whatever the file is.
        /// </summary>
        public SignatureCheck Verify(string filePath) => Result;
    }

}
