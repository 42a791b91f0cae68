using System.Windows;

namespace Miravex.PcCare.App.Views;

/// <summary>
/// Scales a dialog's size with the app's text scale (the <c>App.TextScale</c> resource), capped to the
/// work area, so larger text still fits inside the dialog.
/// </summary>
internal static class DialogScale
{
    public static void Apply(Window window)
    {
        // A missing or non-double resource counts as 1.0; at 1.0 or below nothing changes, so
        // dialogs are never shrunk.
        double scale = Application.Current?.TryFindResource("App.TextScale") is double value ? value : 1.0;
        if (scale <= 1.0) return;

        // Sizes are capped at 95% of the work area.
        var area = SystemParameters.WorkArea;
        (double width, double minWidth, double height, double minHeight) = (window.Width, window.MinWidth, window.Height, window.MinHeight);

        // NaN (Auto) sizes stay NaN. Example: width 460 at scale 1.5 on a 1920-wide area gives
        // min(690, 1824) = 690.
        double Scale(double value, double limit) => double.IsNaN(value) ? value : Math.Min(value * scale, limit * 0.95);

        window.Width = Scale(width, area.Width);
        // MinWidth is clamped to the new Width so a minimum never exceeds the capped width.
        window.MinWidth = double.IsNaN(window.Width) ? minWidth * scale : Math.Min(minWidth * scale, window.Width);
        if (window.SizeToContent is SizeToContent.WidthAndHeight or SizeToContent.Height)
        {
            // A window sized to its content height keeps it; only its maximum height is capped.
            window.MaxHeight = area.Height * 0.95;
            // Height and MinHeight stay untouched here, so SizeToContent is not switched off by an
            // explicit Height.
            return;
        }

        window.Height = Scale(height, area.Height);
        window.MinHeight = double.IsNaN(window.Height) ? minHeight * scale : Math.Min(minHeight * scale, window.Height);
    }
}
