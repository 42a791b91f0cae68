using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Miravex.PcCare.App.Views.Controls;

/// <summary>
/// The small entrance animation used when a panel replaces another, and nothing more. It follows the
/// same rule as <see cref="Services.ThemeService.AnimationsAllowed"/>: no motion when the person asked
/// for less, when Windows turns client-area animation off, or under high contrast.
/// </summary>
public static class Motion
{
    private static readonly Duration EnterDuration = TimeSpan.FromMilliseconds(180);

    /// <summary>
    /// Kept in step with <see cref="Services.ThemeService.AnimationsAllowed"/> by whoever applies the theme,
    /// which re-applies on every change to PC Care's choice or the Windows settings it reads.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>Fades a newly shown panel in while it rises a few pixels into place.</summary>
    public static void EnterPage(UIElement element)
    {
        if (!Enabled)
        {
            // Without motion the panel simply appears, fully opaque and in place.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.RenderTransform = Transform.Identity;
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var shift = new TranslateTransform(0, 12);
        element.RenderTransform = shift;
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, EnterDuration) { EasingFunction = ease });
        shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(12, 0, EnterDuration) { EasingFunction = ease });
    }
}
