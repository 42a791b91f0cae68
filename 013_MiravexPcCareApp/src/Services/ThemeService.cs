using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Miravex.PcCare.Core.Settings;

namespace Miravex.PcCare.App.Services;

/// <summary>
///     Picks the window palette. High contrast by system colours comes first - with the high-contrast flag
///     set so every control template in the app can back off its own colours and follow suit - then the
///     customer's own light/dark/system choice. Roles come out the same either way, so a page never has to
///     know which was in effect.
/// </summary>
public sealed class ThemeService
{
    /// <summary>Resource the app applies text scaling through.</summary>
    public const string TextScaleKey = "App.TextScale";

    /// <summary>
    /// This list decides which keys the high-contrast dictionary gets. Every entry must be filled
    /// in BuildHighContrastPalette, or the lookup throws.
    /// </summary>
    private static readonly string[] BrushKeys =
    {
        "Brush.Window", "Brush.Nav", "Brush.Surface", "Brush.SurfaceAlt", "Brush.Border",
        "Brush.BorderStrong", "Brush.Text", "Brush.TextSecondary", "Brush.Accent", "Brush.AccentHover",
        "Brush.AccentPressed", "Brush.OnAccent", "Brush.AccentSubtle",
        "Brush.Link", "Brush.Focus", "Brush.Hover", "Brush.Pressed", "Brush.Track", "Brush.Selection",
        "Brush.DisabledText",
        "Brush.DisabledBackground", "Brush.InfoBackground", "Brush.InfoText", "Brush.WarningBackground",
        "Brush.WarningText",
        "Brush.SuccessBackground", "Brush.SuccessText", "Brush.ErrorBackground", "Brush.ErrorText",
        "Brush.Tile.StorageBg", "Brush.Tile.Storage", "Brush.Tile.ActivityBg", "Brush.Tile.Activity",
        "Brush.Tile.CleanBg", "Brush.Tile.Clean", "Brush.Tile.ToolsBg", "Brush.Tile.Tools",
        "Brush.Brand", "Brush.AccentSubtleText", "Brush.NavText", "Brush.NavTextMuted", "Brush.NavHover",
        "Brush.NavSelected", "Brush.NavIndicator", "Brush.NavBorder", "Brush.NavFocus",
        "Brush.UpgradeFill", "Brush.UpgradeRing", "Brush.UpgradeGlow", "Brush.PremiumBadge",
        "Brush.PremiumBadgeText", "Brush.OnUpgrade", "Brush.UpgradeHover", "Brush.UpgradePressed",
        "Brush.NavSelectedText",
        "Brush.TintGreen", "Brush.TintGreenText", "Brush.TintBlue", "Brush.TintBlueText",
        "Brush.TintViolet", "Brush.TintVioletText", "Brush.TintNeutral", "Brush.TintNeutralText",
        "Brush.StorageUsed", "Brush.StorageFree", "Brush.StorageLow",
        "Brush.NavGroup", "Brush.Toast", "Brush.ToastText",
        "Brush.AdBackground", "Brush.AdBorder", "Brush.AdAccent", "Brush.AdAccentHover", "Brush.OnAdAccent",
        "Brush.AdText", "Brush.AdTextSecondary", "Brush.AdLabelBackground", "Brush.AdLabelText",
        "Brush.AdHighlight",
    };

    private readonly ISettingsStore settings;
    private ResourceDictionary? current;

    public ThemeService(ISettingsStore settings)
    {
        this.settings = settings;
        // Both subscriptions last as long as the process and are never removed. The service is
        // expected to live for the whole app.
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.HighContrast))
            {
                Apply();
            }
        };
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.Color
                    or UserPreferenceCategory.Accessibility)
            {
                // UserPreferenceChanged can arrive off the UI thread, so Apply is marshalled to
                // the dispatcher before it touches resources.
                Application.Current?.Dispatcher.BeginInvoke(Apply);
            }
        };
    }

    public bool IsHighContrast => SystemParameters.HighContrast;

    /// <summary>
    ///     Whether the dark palette is wanted: the customer's own choice, or under "system" whatever
    ///     Windows uses for apps.
    /// </summary>
    public bool IsDark => settings.Current.Theme switch
    {
        ThemePreference.Light => false,
        ThemePreference.Dark => true,
        _ => WindowsAppsUseDarkTheme(),
    };

    /// <summary>Swaps the palette in place. Safe to call when nothing changed - it just rebuilds.</summary>
    public void Apply()
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        // High contrast overrides the customer's light/dark choice completely.
        var palette = IsHighContrast
            ? BuildHighContrastPalette()
            : new ResourceDictionary { Source = new Uri(IsDark ? "Themes/Colors.Dark.xaml" : "Themes/Colors.Light.xaml", UriKind.Relative) };

        var dictionaries = app.Resources.MergedDictionaries;
        if (current is not null)
        {
            // Only the dictionary this service inserted is removed. Other merged dictionaries stay
            // untouched.
            dictionaries.Remove(current);
        }

        // Inserting at index 0 puts the palette first among the merged dictionaries. Any later
        // dictionary that defines the same key wins over it.
        dictionaries.Insert(0, palette);
        current = palette;

        // The setting is clamped to 100–200% and stored as a factor. For example 150 becomes 1.5,
        // and 80 becomes 1.0.
        app.Resources[TextScaleKey] = Math.Clamp(settings.Current.TextScalePercent, 100, 200) / 100.0;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Fires after a colour or scaling change is in place, so open windows can redraw off the new brushes.</summary>
    public event EventHandler? Changed;

    /// <summary>
    ///     Whether state animations are allowed: our own toggle, the system reduce-motion
    ///     setting, and always under high contrast, where a fading border is a trap, not decoration.
    /// </summary>
    public bool AnimationsAllowed => !settings.Current.ReduceMotion
                                     && SystemParameters.ClientAreaAnimation
                                     && !SystemParameters.HighContrast;

    /// <summary>High-contrast palette, built from live system colours so it agrees to the last inversion
    /// instead of being a stylesheet that's merely close.</summary>
    private static ResourceDictionary BuildHighContrastPalette()
    {
        var brushes = new Dictionary<string, Brush>
        {
            ["Brush.Window"] = SystemColors.WindowBrush,
            ["Brush.Nav"] = SystemColors.WindowBrush,
            ["Brush.Surface"] = SystemColors.WindowBrush,
            ["Brush.SurfaceAlt"] = SystemColors.WindowBrush,
            ["Brush.Border"] = SystemColors.WindowTextBrush,
            ["Brush.BorderStrong"] = SystemColors.WindowTextBrush,
            ["Brush.Text"] = SystemColors.WindowTextBrush,
            ["Brush.TextSecondary"] = SystemColors.WindowTextBrush,
            ["Brush.Accent"] = SystemColors.HighlightBrush,
            ["Brush.AccentHover"] = SystemColors.HighlightBrush,
            ["Brush.AccentPressed"] = SystemColors.HighlightBrush,
            ["Brush.OnAccent"] = SystemColors.HighlightTextBrush,
            ["Brush.AccentSubtle"] = SystemColors.HighlightBrush,
            ["Brush.Link"] = SystemColors.HotTrackBrush,
            ["Brush.Focus"] = SystemColors.WindowTextBrush,
            ["Brush.Hover"] = SystemColors.WindowBrush,
            ["Brush.Pressed"] = SystemColors.WindowBrush,
            ["Brush.Track"] = SystemColors.WindowBrush,
            ["Brush.Selection"] = SystemColors.HighlightBrush,
            ["Brush.DisabledText"] = SystemColors.GrayTextBrush,
            ["Brush.DisabledBackground"] = SystemColors.WindowBrush,
            ["Brush.Brand"] = SystemColors.HighlightBrush,
            ["Brush.AccentSubtleText"] = SystemColors.HighlightTextBrush,
            ["Brush.NavText"] = SystemColors.WindowTextBrush,
            ["Brush.NavTextMuted"] = SystemColors.WindowTextBrush,
            ["Brush.NavHover"] = SystemColors.WindowBrush,
            ["Brush.NavSelected"] = SystemColors.HighlightBrush,
            ["Brush.NavSelectedText"] = SystemColors.HighlightTextBrush,
            ["Brush.NavIndicator"] = SystemColors.HighlightTextBrush,
            ["Brush.NavBorder"] = SystemColors.WindowTextBrush,
            ["Brush.NavFocus"] = SystemColors.WindowTextBrush,
            ["Brush.UpgradeFill"] = SystemColors.HighlightBrush,
            ["Brush.UpgradeHover"] = SystemColors.HighlightBrush,
            ["Brush.UpgradePressed"] = SystemColors.HighlightBrush,
            ["Brush.OnUpgrade"] = SystemColors.HighlightTextBrush,
            ["Brush.UpgradeRing"] = SystemColors.WindowTextBrush,
            ["Brush.UpgradeGlow"] = SystemColors.WindowTextBrush,
            ["Brush.PremiumBadge"] = SystemColors.WindowBrush,
            ["Brush.PremiumBadgeText"] = SystemColors.WindowTextBrush,
            ["Brush.StorageUsed"] = SystemColors.WindowTextBrush,
            ["Brush.StorageFree"] = SystemColors.WindowBrush,
            ["Brush.StorageLow"] = SystemColors.HighlightBrush,
            ["Brush.NavGroup"] = SystemColors.WindowTextBrush,
            ["Brush.Toast"] = SystemColors.WindowBrush,
            ["Brush.ToastText"] = SystemColors.WindowTextBrush,
            ["Brush.AdBackground"] = SystemColors.WindowBrush,
            ["Brush.AdBorder"] = SystemColors.WindowTextBrush,
            ["Brush.AdAccent"] = SystemColors.HighlightBrush,
            ["Brush.AdAccentHover"] = SystemColors.HighlightBrush,
            ["Brush.OnAdAccent"] = SystemColors.HighlightTextBrush,
            ["Brush.AdText"] = SystemColors.WindowTextBrush,
            ["Brush.AdTextSecondary"] = SystemColors.WindowTextBrush,
            ["Brush.AdLabelBackground"] = SystemColors.WindowBrush,
            ["Brush.AdLabelText"] = SystemColors.WindowTextBrush,
            ["Brush.AdHighlight"] = SystemColors.WindowTextBrush,
        };

        // These loops fill the state, tile and tint keys in pairs. The literal table above leaves
        // them out.
        foreach (var state in new[] { "Info", "Warning", "Success", "Error" })
        {
            brushes["Brush." + state + "Background"] = SystemColors.WindowBrush;
            brushes["Brush." + state + "Text"] = SystemColors.WindowTextBrush;
        }

        foreach (var tile in new[] { "Storage", "Activity", "Clean", "Tools" })
        {
            brushes["Brush.Tile." + tile + "Bg"] = SystemColors.WindowBrush;
            brushes["Brush.Tile." + tile] = SystemColors.WindowTextBrush;
        }

        foreach (var tint in new[] { "Green", "Blue", "Violet", "Neutral" })
        {
            brushes["Brush.Tint" + tint] = SystemColors.WindowBrush;
            brushes["Brush.Tint" + tint + "Text"] = SystemColors.WindowTextBrush;
        }

        var dictionary = new ResourceDictionary();
        foreach (var key in BrushKeys)
        {
            // Any key in BrushKeys that has no brush here makes this indexer throw
            // KeyNotFoundException.
            dictionary[key] = brushes[key];
        }

        // Control templates check this flag to drop their own colours. Shadows become transparent,
        // because shadows aren't system colours.
        dictionary["HighContrast"] = true;
        dictionary["Color.Shadow"] = Colors.Transparent;
        return dictionary;
    }

    /// <summary>
    ///     A read error or a registry hive we're not cleared to see leaves the app light: "system" failing
    ///     should look like not-dark, not crash the shell at start-up.
    /// </summary>
    private static bool WindowsAppsUseDarkTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only an explicit DWORD 0 means dark. A missing key, a missing value or a value of
            // another type all count as light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
