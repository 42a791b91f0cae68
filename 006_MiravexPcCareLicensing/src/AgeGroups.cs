namespace Miravex.PcCare.Licensing;

/// <summary>
/// The optional age-group answer on the account: one of three values, or none ("unanswered").
/// </summary>
public static class AgeGroups
{
    private const string Under50 = "under_50";
    private const string FiftyOrOlder = "50_or_older";
    private const string PreferNotToSay = "prefer_not_to_say";

    /// <summary>True for one of the three values, and for null (the question left unanswered).</summary>
    public static bool IsValid(string? value) => value is null or Under50 or FiftyOrOlder or PreferNotToSay;

    /// <summary>The wording shown for a stored value; an unknown value is shown as it is.</summary>
    public static string Label(string value) => value switch
    {
        Under50 => "Under 50",
        FiftyOrOlder => "50 or older",
        PreferNotToSay => "Prefer not to say",
        _ => value,
    };
}
