namespace Miravex.PcCare.Browsers;

/// <summary>
/// The family a browser belongs to, which decides its profile layout and database formats.
/// Anything that is not Firefox is read with the Chromium layout.
/// </summary>
public enum BrowserEngine
{
    Chromium,
    Firefox,
}
