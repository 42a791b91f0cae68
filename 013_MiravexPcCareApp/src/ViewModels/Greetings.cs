namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// The Overview's greeting line: the part of the day, then the person's first name when the account
/// has one.
/// </summary>
public static class Greetings
{
    /// <summary>
    /// "Good morning" before noon, "Good afternoon" until 6 pm, "Good evening" after, with ", Name"
    /// added when a name is known. <paramref name="hasAccess"/> doesn't change the wording: the plan
    /// is told by the lock card and the badge beside the greeting, not by the greeting itself.
    /// </summary>
    public static string For(DateTime now, string? name, bool hasAccess)
    {
        string part = now.Hour switch
        {
            < 12 => "Good morning",
            < 18 => "Good afternoon",
            _ => "Good evening",
        };

        // Only the first word of the profile name, so "Jane Smith" is greeted as "Jane".
        string? first = name?.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return first is null ? part : $"{part}, {first}";
    }
}
