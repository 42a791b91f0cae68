/*
 * Unit tests for the core library: locked JSON files and atomic replacement, the settings, history
 * and agreement stores, text formatting, regional offers consent, product configuration loading,
 * plan-based tool access, support hours and legal document versions. Storage tests work in a
 * temporary folder that StorageTests disposes after each test. The formatting test pins the
 * culture so that number and size text is predictable.
 */
using System.Text;
using Miravex.PcCare.Core.Configuration;
using Miravex.PcCare.Core.Entitlements;
using Miravex.PcCare.Core.Formatting;
using Miravex.PcCare.Core.History;
using Miravex.PcCare.Core.Legal;
using Miravex.PcCare.Core.Logging;
using Miravex.PcCare.Core.Settings;
using Miravex.PcCare.Core.Storage;

namespace Miravex.PcCare.Tests.Core;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own folder,
    /// which Dispose removes again.
    /// </summary>
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    private sealed class Counter
    {
        public int Value { get; set; }
    }

    [Fact]
    public void LockedJsonFile_gives_a_new_value_for_a_missing_or_corrupt_file_and_writes_only_on_change()
    {
        // Before any write the file doesn't exist, so Read returns a new Counter with Value 0.
        var file = new LockedJsonFile<Counter>(_temp.File("state.json"));
        Assert.Equal(0, file.Read().Value);

        // Update passes the current value to the delegate and stores what it returns: 0 + 2 gives
        // 2, which a second instance on the same path reads back from disk.
        file.Update(c => new Counter { Value = c.Value + 2 });
        Assert.Equal(2, new LockedJsonFile<Counter>(_temp.File("state.json")).Read().Value);

        DateTime written = File.GetLastWriteTimeUtc(_temp.File("state.json"));
        // Moving the write time back an hour lets the next step prove nothing is written: WithLock
        // gets a null new value along with a result, returns that result, and the file keeps the
        // earlier timestamp.
        File.SetLastWriteTimeUtc(_temp.File("state.json"), written.AddHours(-1));
        string result = file.WithLock(c => ((Counter?)null, "unchanged " + c.Value));
        Assert.Equal("unchanged 2", result);
        Assert.Equal(written.AddHours(-1), File.GetLastWriteTimeUtc(_temp.File("state.json")));

        // Invalid JSON is treated like a missing file: Read falls back to a new Counter instead of
        // throwing.
        File.WriteAllText(_temp.File("state.json"), "{ not json");
        Assert.Equal(0, file.Read().Value);
    }

    [Fact]
    public void AtomicFile_creates_the_folder_and_replaces_the_whole_file()
    {
        string path = Path.Combine(_temp.Path, "sub", "a.txt");
        // The sub folder doesn't exist yet, so the first write must create it.
        AtomicFile.WriteAllText(path, "first, longer text");
        AtomicFile.WriteAllText(path, "second");
        Assert.Equal("second", File.ReadAllText(path));
        // A single file in the folder shows that no temporary file is left beside the target after
        // replacement.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void SettingsStore_saves_and_reloads_and_falls_back_to_defaults()
    {
        var paths = new AppPaths(_temp.Path);
        var store = new SettingsStore(paths, new QuietLog());
        int saved = 0;
        // Counts Saved events to confirm that one Save raises the event exactly once.
        store.Saved += (_, _) => saved++;
        store.Current.Theme = ThemePreference.Dark;
        store.Current.Schedule.Categories.Add("user-temp");
        store.Current.Schedule.TimeOfDay = new TimeOnly(22, 30);
        store.Save();

        // A second store on the same paths reads the saved file, which proves the theme,
        // categories and time of day all survive the round trip.
        var reloaded = new SettingsStore(paths, new QuietLog()).Current;
        Assert.Equal(1, saved);
        Assert.Equal(ThemePreference.Dark, reloaded.Theme);
        Assert.Equal(["user-temp"], reloaded.Schedule.Categories);
        Assert.Equal(new TimeOnly(22, 30), reloaded.Schedule.TimeOfDay);

        // A settings file that isn't valid JSON makes a new store fall back to defaults: a
        // seven-day minimum age for temp files and a 10 percent low-storage threshold.
        File.WriteAllText(paths.SettingsFile, "[broken");
        var defaults = new SettingsStore(paths, new QuietLog()).Current;
        Assert.Equal(7, defaults.TempFileMinimumAgeDays);
        Assert.Equal(10, defaults.LowStorageAlerts.ThresholdPercent);
        defaults.TempFileMinimumAgeDays = 400;
        // ClampedFileAgeDays caps the stored age, so 400 days comes back as 90.
        Assert.Equal(90, defaults.ClampedFileAgeDays);
    }

    [Fact]
    public void HistoryStore_lists_newest_first_and_raises_Changed()
    {
        var store = new HistoryStore(new AppPaths(_temp.Path));
        int changes = 0;
        store.Changed += (_, _) => changes++;
        DateTimeOffset start = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
        // Entries are appended out of time order (day 0, day 2, day 1), so the newest-first order
        // below can't come from the order of appending.
        store.Append(Entry(HistoryEntryKind.ManualCleanup, start));
        store.Append(Entry(HistoryEntryKind.Scan, start.AddDays(2)));
        store.Append(Entry(HistoryEntryKind.BrowserCleanup, start.AddDays(1)));

        IReadOnlyList<HistoryEntry> all = new HistoryStore(new AppPaths(_temp.Path)).LoadAll();
        Assert.Equal([HistoryEntryKind.Scan, HistoryEntryKind.BrowserCleanup, HistoryEntryKind.ManualCleanup],
            all.Select(e => e.Kind));
        Assert.Equal(HistoryEntryKind.BrowserCleanup, store.GetLatest(e => e.FreedSpace)!.Kind);

        store.Clear();
        Assert.Empty(store.LoadAll());
        // Four change events: three appends and one clear.
        Assert.Equal(4, changes);
    }

    private static HistoryEntry Entry(HistoryEntryKind kind, DateTimeOffset at) =>
        new() { Kind = kind, StartedAt = at, FinishedAt = at, Summary = kind.ToString() };

    [Fact]
    public void AgreementStore_asks_again_only_for_a_new_document_version()
    {
        var file = new LockedJsonFile<AgreementRecord>(_temp.File("agreements.json"));
        // The store works on the same LockedJsonFile that the test later edits directly, and it
        // sees that edit.
        var store = new AgreementStore(file);
        Assert.True(store.NeedsAcceptance);
        // Before acceptance, offers start unchecked for a region that requires opt-in and checked
        // for one that doesn't, matching the OffersConsent rule tested below.
        Assert.False(store.OffersInitiallyChecked("DE"));
        Assert.True(store.OffersInitiallyChecked("US"));

        store.RecordAcceptance("1.0.0", offersEnabled: true, offersPreselected: true);
        Assert.False(store.NeedsAcceptance);
        // After acceptance with offers preselected, offers start checked even in the opt-in
        // region.
        Assert.True(store.OffersInitiallyChecked("DE"));
        Assert.False(store.Current.Promo!.Changed);

        // Each RecordOffersChoice call adds one entry to OffersHistory, so two calls give two
        // entries.
        store.RecordOffersChoice(true, "settings");
        Assert.Single(store.Current.OffersHistory);
        store.RecordOffersChoice(false, "settings");
        Assert.Equal(2, store.Current.OffersHistory.Count);

        // Changing only the recorded privacy policy version makes the store ask again, which ties
        // acceptance to the current document version.
        file.Update(r => r with { PrivacyPolicyVersion = "PP-2025-01-01-R1" });
        Assert.True(store.NeedsAcceptance);
    }

}

public sealed class CoreRulesTests
{
    [Fact]
    public void Format_writes_sizes_counts_and_relative_times()
    {
        // Culture is pinned to US English so decimal points and thousands separators are fixed;
        // CultureScope restores the earlier culture on dispose.
        using var _ = new CultureScope("en-US");
        Assert.Equal("512 bytes", Format.Bytes(512));
        // Sizes step by 1024: 1536 bytes is 1.5 KB, and 1,288,490,189 bytes divided by 1024³
        // (1,073,741,824) is 1.2 GB.
        Assert.Equal("1.5 KB", Format.Bytes(1536));
        Assert.Equal("1.2 GB", Format.Bytes(1_288_490_189));
        Assert.Equal("1 file", Format.Count(1, "file"));
        Assert.Equal("1,200 files", Format.Count(1200, "file"));
        Assert.Equal("2 entries", Format.Count(2, "entry", "entries"));
        Assert.Equal("42%", Format.Percent(0.42));
        // 3.5 days prints as 3 days, so the fraction is dropped rather than rounded.
        Assert.Equal("3 days", Format.Age(TimeSpan.FromDays(3.5)));

        DateTimeOffset now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
        Assert.Equal("just now", Format.Relative(now.AddSeconds(-20), now));
        Assert.Equal("5 minutes ago", Format.Relative(now.AddMinutes(-5), now));
        Assert.Equal("3 days ago", Format.Relative(now.AddDays(-3), now));
        // At thirty days Relative no longer gives an age and returns the short date instead.
        Assert.Equal(Format.ShortDate(now.AddDays(-30)), Format.Relative(now.AddDays(-30), now));
    }

    [Theory]
    [InlineData("DE", true)]
    [InlineData("", true)]
    [InlineData("US", false)]
    public void OffersConsent_requires_opt_in_by_region(string region, bool optIn) =>
        Assert.Equal(optIn, OffersConsent.RequiresAffirmativeOptIn(region));

    /// <summary>
    /// A minimal product document; the test below removes one field from it to check that Load
    /// refuses the result.
    /// </summary>
    private const string Product = """
        { "productName": "Miravex PC Care", "publisherName": "Miravex", "subscriptionPlanName": "PC Care",
          "priceSummary": "$5/month", "trialDays": 7,
          "plans": [ { "id": "m", "label": "Monthly", "display": "$5/month", "amountCents": 500 } ],
          "apiBaseUrl": "http://127.0.0.1:5080/", "websiteUrl": "http://127.0.0.1:5080",
          "privacyPolicyUrl": "http://127.0.0.1:5080/privacy", "termsUrl": "http://127.0.0.1:5080/terms",
          "supportEmail": "support@example.com", "supportPhone": { "number": " 555 0100 ", "free": true },
          "licensePublicKeyPem": "key", "updateManifestUrl": "https://127.0.0.1/manifest.json",
          "allowedUpdateHosts": ["127.0.0.1"], "requireSignedUpdates": true }
        """;

    [Fact]
    public void ProductConfiguration_loads_a_good_document_and_refuses_one_missing_a_field()
    {
        ProductConfiguration product = ProductConfiguration.Load(new MemoryStream(Encoding.UTF8.GetBytes(Product)));
        // The document gives no interval, yet Load yields month for this plan.
        Assert.Equal("month", product.Plans[0].Interval);
        // The spaces around the phone number are trimmed, and a free number is described as
        // included support.
        Assert.Equal("555 0100", product.SupportPhone.DisplayNumber);
        Assert.Equal("Support is included", product.SupportPhone.ChargesText);

        // With the API base URL field removed, Load must throw JsonException or a type derived
        // from it, as ThrowsAny allows.
        string broken = Product.Replace("\"apiBaseUrl\": \"http://127.0.0.1:5080/\",", "");
        Assert.ThrowsAny<System.Text.Json.JsonException>(
            () => ProductConfiguration.Load(new MemoryStream(Encoding.UTF8.GetBytes(broken))));
    }

    [Fact]
    public void EntitlementToolAccess_refuses_a_locked_plan_and_lets_a_trial_through()
    {
        var entitlements = new FakeEntitlements { Current = Entitlement.Locked };
        var access = new EntitlementToolAccess(entitlements);
        var refused = Assert.Throws<ToolsLockedException>(() => access.Demand(ToolArea.Cleanup));
        Assert.Equal(ToolArea.Cleanup, refused.Area);

        // A subscriber level with three days left and a trial marker passes Demand, and IsTrial
        // confirms it counts as a trial.
        entitlements.Current = new Entitlement(EntitlementLevel.Subscriber, DateTimeOffset.UtcNow.AddDays(3), "trial");
        access.Demand(ToolArea.Security);
        Assert.True(entitlements.Current.IsTrial);
    }

    [Fact]
    public void SupportSchedule_is_outside_hours_on_closed_days_and_hours_only()
    {
        // Open on the listed days from 09:00 to 17:00 UTC: 10:00 Monday is inside, 18:00 Monday is
        // outside, and 10:00 on the day before Monday is a closed day.
        var schedule = new SupportSchedule { TimeZone = "UTC", Days = [1, 2, 3, 4, 5], Opens = "09:00", Closes = "17:00" };
        DateTimeOffset monday = new(2026, 12, 14, 0, 0, 0, TimeSpan.Zero);
        Assert.False(schedule.IsOutsideHours(monday.AddHours(10)));
        Assert.True(schedule.IsOutsideHours(monday.AddHours(18)));
        Assert.True(schedule.IsOutsideHours(monday.AddDays(-1).AddHours(10)));
        // With no opening time, 18:00 on Monday is no longer reported as outside hours.
        Assert.False((schedule with { Opens = null }).IsOutsideHours(monday.AddHours(18)));
    }

    [Fact]
    public void LegalDocuments_carry_the_versions_the_agreement_records()
    {
        Assert.Equal("PP-2026-10-06-R2", LegalDocuments.Get(LegalDocumentKind.PrivacyPolicy).Version);
        // The terms are checked through Text, so their version string has to appear in the
        // document text itself.
        Assert.Contains("LT-2026-10-06-R1", LegalDocuments.Get(LegalDocumentKind.TermsAndConditions).Text);
    }

    private sealed class FakeEntitlements : IEntitlementService
    {
        public Entitlement Current { get; set; } = Entitlement.Locked;
        /// <summary>
        /// The accessors are empty because the tests set Current directly and never subscribe.
        /// </summary>
        public event EventHandler? Changed { add { } remove { } }
    }

    private sealed class CultureScope : IDisposable
    {
        /// <summary>
        /// Captured when the scope is built, before the constructor replaces the culture.
        /// </summary>
        private readonly System.Globalization.CultureInfo _previous = System.Globalization.CultureInfo.CurrentCulture;

        public CultureScope(string name) =>
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo(name);

        public void Dispose() => System.Globalization.CultureInfo.CurrentCulture = _previous;
    }
}
