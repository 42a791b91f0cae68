namespace Miravex.PcCare.Security.Defender;

/// <summary>
/// A point-in-time value PC Care read from Microsoft Defender Antivirus, which can be absent rather
/// than zero or false. No verdict is inferred from a missing value.
/// </summary>
public readonly record struct Reading<T>(bool IsKnown, T Value)
{
    /// <summary>The value wasn't available. PC Care never substitutes a default for this.</summary>
    public static readonly Reading<T> Unknown = new(false, default!);

    /// <summary>
    /// Of always marks the value as known, even a default such as null or zero. Unknown is the only
    /// way to record absence.
    /// </summary>
    public static Reading<T> Of(T value) => new(true, value);
}
