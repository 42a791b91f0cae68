using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.Browsers;
using Miravex.PcCare.Cleanup;
using Miravex.PcCare.Diagnostics;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// What one row of the review results says about a browser's data.
/// </summary>
/// <param name="Browser">The browser whose data this summarises.</param>
/// <param name="Profile">The profile, or <see langword="null"/> when there is no per-profile detail to give (the shared cache profile).</param>
/// <param name="Status">What the read's state was, in plain language, rather than its historical enum name.</param>
/// <param name="Cache">What the cached-files collector found.</param>
/// <param name="Cookies">What the cookies collector found.</param>
/// <param name="History">What the browsing-history collector found.</param>
/// <param name="Ready">Whether there was anything here to remove at all.</param>
public sealed record ReviewRow(
    string Browser,
    string? Profile,
    string Status,
    string Cache,
    string Cookies,
    string History,
    bool Ready)
{
    /// <summary>
    /// A null Profile prints as nothing, leaving "Browser, :" for the shared cache row; this text
    /// is what a list reads out when it has no template of its own.
    /// </summary>
    public override string ToString() =>
        $"{Browser}, {Profile}: {Status}. Cached files: {Cache}. Cookies: {Cookies}. History: {History}.";
}

/// <summary>A small run-status dialog's list of what hasn't worked.</summary>
/// <remarks>
/// A sibling to <see cref="ReviewRow"/> rather than an extension of it: the dialog only needs
/// its own columns and no ready-to-remove judgement, and reusing the wider record would mean
/// blank constructor arguments that tell a reader nothing.
/// </remarks>
/// <param name="Browser">The browser.</param>
/// <param name="Profile">The profile, or <see langword="null"/> when there isn't one to name (PC Care's own scan, or the shared cache).</param>
/// <param name="Data">What was being looked at — PC Care's folders, or the thumbnail cache — rather than always a browser's data.</param>
/// <param name="Result">The outcome, in plain language.</param>
/// <param name="Details">What it means and what to do about it.</param>
public sealed record ResultRow(string Browser, string? Profile, string Data, string Result, string Details)
{
    /// <summary>
    /// As in ReviewRow, a missing profile leaves an empty slot between the commas, so the field
    /// order stays the same for every row.
    /// </summary>
    public override string ToString() => $"{Browser}, {Profile}, {Data}: {Result}. {Details}";
}

/// <summary>
/// Backing data for one row of the running-browsers panel: what to say about a browser
/// that's open, how to describe it, and which command asks it to close.
/// </summary>
public sealed record RunningBrowser(
    BrowserDefinition Definition,
    string Description,
    bool HasWindows,
    string Help,
    ICommand CloseCommand)
{
    /// <summary>
    /// Name mirrors the definition so the panel can bind to it the same way as the options rows.
    /// </summary>
    public string Name => Definition.Name;

    /// <summary>
    /// The label for the button that asks this browser to close.
    /// </summary>
    public string CloseText => $"Close {Definition.Name}…";
}
