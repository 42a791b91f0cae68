namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// An action on a page that hands off to a different one — "see all history"
/// from a cleanup finding, or a scan returning its results. The request is
/// raised here and whoever owns the page list makes the switch.
/// </summary>
public sealed class NavigationRequests
{
    public event EventHandler<Type>? Requested;

    /// <summary>
    /// Nothing happens if no one has subscribed to Requested.
    /// </summary>
    public void Go<TPage>() where TPage : PageViewModel => Requested?.Invoke(this, typeof(TPage));

    /// <summary>
    /// Same handoff as <see cref="Go{TPage}"/>, but lands Settings on a given
    /// tab and, optionally, a section within it.
    /// </summary>
    public event EventHandler<SettingsLocation>? SettingsTabRequested;

    public void GoToSettings(int tab, int? section = null)
    {
        SettingsTabRequested?.Invoke(this, new SettingsLocation(tab, section));
        Go<SettingsHelpViewModel>();
    }
}

/// <summary>
/// Where a hand-off into Settings should land: a top-level tab, and optionally
/// the sub-tab within it, both by index.
/// </summary>
public readonly record struct SettingsLocation(int Tab, int? Section);
