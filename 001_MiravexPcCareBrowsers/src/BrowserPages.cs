namespace Miravex.PcCare.Browsers;

/// <summary>
/// Where each of the three pages a person needs to get back to, in a browser, is.
/// </summary>
public sealed record BrowserPages(string Settings, string Downloads, string Privacy);
