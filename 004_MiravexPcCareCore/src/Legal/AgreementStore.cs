/*
 * Stores the user's acceptance of the legal documents and their offers consent in a locked JSON
 * file. Every read goes through _file.Read, and every write goes through _file.Update with a
 * function that maps the old record to a new one built as a `with` copy. NeedsAcceptance checks
 * the stored versions against the same literal strings that RecordAcceptance writes. Each offers
 * choice is written to two parallel fields, Promo and WindowsOffers, and each field has its own
 * history list that is only appended to.
 */
using Miravex.PcCare.Core.Storage;

namespace Miravex.PcCare.Core.Legal;

public sealed class AgreementStore
{
    private readonly LockedJsonFile<AgreementRecord> _file;
    private readonly TimeProvider _time;

    public AgreementStore(LockedJsonFile<AgreementRecord> file,
        TimeProvider? time = null)
    {
        _file = file;
        // Without a provider the system clock is used; tests can pass a fixed one.
        _time = time ?? TimeProvider.System;
    }

    public AgreementRecord Current => _file.Read();

    /// True when the user has not accepted the current documents. A newly
    /// published document version makes this true for existing acceptances too.
    public bool NeedsAcceptance
    {
        get
        {
            AgreementRecord record = _file.Read();

            // These literals must stay identical to the ones written in RecordAcceptance; if they
            // differ, accepting never clears this flag.
            return record.AcceptedAt is null
                || record.LicenseAgreementVersion != "LT-2026-10-06-R1"
                || record.TermsVersion != "LT-2026-10-06-R1"
                || record.PrivacyPolicyVersion != "PP-2026-10-06-R2"
                || record.RefundPolicyVersion != "RC-2026-10-06-R2";
        }
    }

    /// The onboarding checkbox's initial state: a remembered choice (Promo,
    /// then WindowsOffers) wins; an earlier acceptance without one means
    /// unchecked; otherwise the region's pre-selection rule applies.
    public bool OffersInitiallyChecked(string region)
    {
        AgreementRecord record = _file.Read();

        if (record.Promo is { } promo)
        {
            return promo.Enabled;
        }

        if (record.WindowsOffers is { } offers)
        {
            return offers.Enabled;
        }

        // Reached only when neither choice is stored, so an older acceptance that has no offers
        // record yields unchecked.
        if (record.AcceptedAt is not null)
        {
            return false;
        }

        return !OffersConsent.RequiresAffirmativeOptIn(region);
    }

    public void RecordAcceptance(string appVersion, bool offersEnabled, bool offersPreselected)
    {
        // The time is read once, before Update, so the acceptance, the choice and both history
        // entries all carry the same instant.
        DateTimeOffset now = _time.GetUtcNow();

        _file.Update(record =>
        {
            // Changed records whether the user moved the box from its initial state: preselected
            // true and enabled false gives Changed true.
            PromoChoice promo = new(offersEnabled, offersPreselected,
                Changed: offersEnabled != offersPreselected,
                now, "offers-2026-10-03", Source: "onboarding");
            OffersChoice choice = new(offersEnabled, now, "offers-2026-10-03",
                Source: "onboarding");

            // Earlier history entries are copied ahead of the new one, so past acceptances and
            // choices are kept.
            return record with
            {
                Version = 2,
                LicenseAgreementVersion = "LT-2026-10-06-R1",
                TermsVersion = "LT-2026-10-06-R1",
                PrivacyPolicyVersion = "PP-2026-10-06-R2",
                RefundPolicyVersion = "RC-2026-10-06-R2",
                AcceptedAt = now,
                AcceptedInAppVersion = appVersion,
                WindowsOffers = choice,
                Promo = promo,
                History = [
                    .. record.History,
                    new AcceptanceEntry(
                        "LT-2026-10-06-R1",
                        "LT-2026-10-06-R1",
                        "PP-2026-10-06-R2",
                        now, appVersion,
                        "RC-2026-10-06-R2")],
                OffersHistory = [.. record.OffersHistory, choice],
                PromoHistory = [
                    .. record.PromoHistory, promo
                ],
            };
        });
    }

    /// Mid-session changes. No-op when the value is unchanged — identical
    /// rewrites must not spam the journal.
    public void RecordOffersChoice(bool enabled, string source)
    {
        DateTimeOffset now = _time.GetUtcNow();

        _file.Update(record =>
        {
            // The current value is taken from Promo, then from WindowsOffers, and is false if
            // neither is stored.
            bool current = record.Promo?.Enabled ?? record.WindowsOffers?.Enabled ?? false;

            // The early return needs Promo to exist, so a record holding only WindowsOffers gets
            // Promo written even when the value is the same.
            if (current == enabled && record.Promo is not null)
            {
                return record;
            }

            // Preselected is carried over from the existing Promo, or false if there is none; a
            // mid-session change always counts as Changed.
            PromoChoice promo = new(enabled, record.Promo?.Preselected ?? false,
                Changed: true, now, "offers-2026-10-03", source);
            OffersChoice choice = new(enabled, now, "offers-2026-10-03",
                source);

            return record with
            {
                WindowsOffers = choice,
                Promo = promo,
                OffersHistory = [.. record.OffersHistory, choice],
                PromoHistory = [
                    .. record.PromoHistory, promo
                ],
            };
        });
    }
}
