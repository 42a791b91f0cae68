namespace Miravex.PcCare.App.Services;

/// <summary>Lets any part of the app ask for the whole app to exit.</summary>
public sealed class AppLifetime
{
    public event EventHandler? ExitRequested;

    /// <summary>
    /// Handlers run synchronously on the caller's thread; with none attached, nothing happens.
    /// </summary>
    public void RequestExit() => ExitRequested?.Invoke(this, EventArgs.Empty);
}
