using System.Globalization;
using System.Linq;

namespace Miravex.PcCare.Core.Configuration;

/// <summary>The savings figure various surfaces advertise for an annual plan next to its monthly price —
/// precomputed and formatted here so every surface renders the identical number.</summary>
public sealed record YearlySavings(
    long AmountCents,
    int Percent,
    long ReferenceCents,
    long MonthlyEquivalentCents,
    long YearlyCents,
    string Currency)
{
    /// <summary>
    /// Shared label text, so every surface shows the same badge wording.
    /// </summary>
    public const string Badge = "Best value";

    public string AmountDisplay => PlanPricing.Money(AmountCents, Currency);
    public string ReferenceDisplay => PlanPricing.Money(ReferenceCents, Currency);
    public string MonthlyEquivalentDisplay => PlanPricing.Money(MonthlyEquivalentCents, Currency);
    public string YearlyDisplay => PlanPricing.Money(YearlyCents, Currency);

    /// <summary>The single line everything leads with — amount saved, percentage, comparison base. e.g.
    /// "Save $15 per year — approximately 16% compared with monthly billing."</summary>
    public string Headline => $"Save {AmountDisplay} per year — approximately {Percent}% compared with monthly billing.";

    /// <summary>The supporting line: the same annual charge expressed per month. e.g. "Equivalent to
    /// approximately $6.25/month, billed annually at $75."</summary>
    public string Equivalent => $"Equivalent to approximately {MonthlyEquivalentDisplay}/month, billed annually at {YearlyDisplay}.";

    /// <summary>The supporting line that states the comparison base explicitly. e.g. "Twelve monthly payments: $90."</summary>
    public string Comparison => "Twelve monthly payments: " + ReferenceDisplay + ".";
}

/// <summary>
/// The single source of truth for how PcCare surfaces an annual plan's cost next to its monthly price. It
/// compares the plan's monthly charge times twelve with its annual charge.
///
/// <c>Percent</c> is floored rather than rounded so the headline never overstates the saving.
/// Each surface's own adapter still owns only how these parts are <i>composed</i> on its medium — it
/// computes none of them.
/// </summary>
public static class PlanPricing
{
    /// <summary>Builds the savings record for a monthly/annual charge pair, in whole cents. Null when
    /// either charge is non-positive, when there is no saving, or when the saving floors to less than one
    /// whole percentage point.</summary>
    public static YearlySavings? Yearly(long monthlyCents, long yearlyCents, string currency = "usd")
    {
        if (monthlyCents <= 0 || yearlyCents <= 0) return null;

        // monthlyCents × 12 overflows silently for monthly amounts near long.MaxValue / 12.
        var reference = monthlyCents * 12;
        var savings = reference - yearlyCents;
        // Flooring keeps the headline from overstating the saving. Example: 750×12 = 9000 against
        // 7500 saves 1500, and 16.67 floors to 16.
        var percent = (int)Math.Floor(savings * 100.0 / reference);
        // A zero or negative saving, or one that floors below one percent, is never advertised.
        // Example: 1000 monthly against 11900 yearly saves 100 of 12000, which floors to 0%.
        if (savings <= 0 || percent < 1) return null;

        // Midpoints round away from zero. Example: 7500 / 12 = 625 exactly, while 1000 / 12 =
        // 83.33 rounds to 83.
        var monthlyEquivalent = (long)Math.Round(yearlyCents / 12.0, MidpointRounding.AwayFromZero);
        return new YearlySavings(savings, percent, reference, monthlyEquivalent, yearlyCents, currency);
    }

    /// <summary>Finds a monthly/annual pair within a plan's offerings and builds its savings record.
    /// Associates plans by billing interval alone; both must share a currency.</summary>
    public static YearlySavings? Yearly(IEnumerable<PlanOption> plans)
    {
        var list = plans.ToList();
        var monthly = list.FirstOrDefault(p => p.Interval == "month");
        var yearly = list.FirstOrDefault(p => p.Interval == "year");
        // Only the first plan of each interval is used. Plans with no AmountCents yield no savings
        // figure.
        if (monthly?.AmountCents is not { } m || yearly?.AmountCents is not { } a) return null;
        // Pairs priced in different currencies are rejected, because the amounts cannot be
        // compared.
        if (!string.Equals(monthly.Currency, yearly.Currency, StringComparison.OrdinalIgnoreCase)) return null;
        return Yearly(m, a, yearly.Currency);
    }

    /// <summary>Renders whole cents as a display amount — "$75"/"$7.50" in USD, "80 EUR" in any other
    /// currency. Whole amounts are shown without decimals.</summary>
    public static string Money(long cents, string currency)
    {
        var dollars = cents / 100m;
        // Whole amounts drop the decimals. Example: 7500 shows as "75", 750 shows as "7.50".
        var text = dollars % 1 == 0
            ? dollars.ToString("0", CultureInfo.InvariantCulture)
            : dollars.ToString("0.00", CultureInfo.InvariantCulture);
        // Only USD gets a symbol; any other code is appended in upper case, e.g. "80 EUR".
        return string.Equals(currency, "usd", StringComparison.OrdinalIgnoreCase)
            ? "$" + text
            : text + " " + currency.ToUpperInvariant();
    }
}
