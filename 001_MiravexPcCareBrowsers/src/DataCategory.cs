namespace Miravex.PcCare.Browsers;

/// <summary>The kinds of browser data a run may touch.</summary>
[Flags]
public enum DataCategory
{
    None = 0,
    Cache = 1,
    Cookies = 2,
    History = 4,
}
