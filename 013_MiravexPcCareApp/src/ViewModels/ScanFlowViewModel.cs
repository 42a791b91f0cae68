/*
 * Holds the navigation group titles as constant strings and the scan flow's stages, in order from
 * Ready through Scanning, Results, Confirm and Cleaning to Done.
 */
using Miravex.PcCare.App.Mvvm;
using Miravex.PcCare.App.Services;
using Miravex.PcCare.Scanning;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>Navigation group titles.</summary>
public static class NavGroups
{
    /// <summary>
    /// Being const, these strings are copied into each caller when compiled, so changing one needs
    /// callers rebuilt.
    /// </summary>
    public const string Home = "Home";
    public const string CleanAndMaintain = "Clean and maintain";
    public const string MyComputer = "My computer";
    public const string Account = "Account";
}

/// <summary>The scan-centered flow's visible stage.</summary>
public enum ScanStage { Ready, Scanning, Results, Confirm, Cleaning, Done }
