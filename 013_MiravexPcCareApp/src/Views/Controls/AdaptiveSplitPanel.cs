using System.Windows;
using System.Windows.Controls;

namespace Miravex.PcCare.App.Views.Controls;

/// <summary>
/// Two-pane container that places its first two visible children
/// SIDE BY SIDE when the panel is at least <see cref="Breakpoint"/> wide,
/// and STACKED vertically below it. Children beyond the first two
/// are ignored (this is a two-pane container, not a general stack).
/// </summary>
/// <remarks>
/// <para>
/// At or above the breakpoint the first child takes <see cref="FirstShare"/> of the
/// width minus the <see cref="Gap"/> (default <c>0.62</c>), and the second child takes
/// the remainder. Below the breakpoint both children expand to the full available
/// width and are stacked top-then-bottom with the same gap: with a bounded height the
/// first child takes <see cref="StackedFirstShare"/> of it and the second the rest;
/// with an unbounded height each child takes its own desired height.
/// </para>
/// </remarks>
public sealed class AdaptiveSplitPanel : Panel
{
    /// <summary>Available width at or above which the two panes share a row.</summary>
    public static readonly DependencyProperty BreakpointProperty =
        DependencyProperty.Register(
            nameof(Breakpoint),
            typeof(double),
            typeof(AdaptiveSplitPanel),
            new FrameworkPropertyMetadata(
                880.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Width fraction taken by the first pane while side by side.</summary>
    public static readonly DependencyProperty FirstShareProperty =
        DependencyProperty.Register(
            nameof(FirstShare),
            typeof(double),
            typeof(AdaptiveSplitPanel),
            new FrameworkPropertyMetadata(
                0.62,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Height fraction taken by the first pane while STACKED, i.e. below
    /// <see cref="Breakpoint"/>, when the available height is bounded.
    /// </summary>
    public static readonly DependencyProperty StackedFirstShareProperty =
        DependencyProperty.Register(
            nameof(StackedFirstShare),
            typeof(double),
            typeof(AdaptiveSplitPanel),
            new FrameworkPropertyMetadata(
                0.58,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Spacing between the two panes (displayed as the gap in both modes).</summary>
    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(
            nameof(Gap),
            typeof(double),
            typeof(AdaptiveSplitPanel),
            new FrameworkPropertyMetadata(
                16.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double Breakpoint
    {
        get => (double)GetValue(BreakpointProperty);
        set => SetValue(BreakpointProperty, value);
    }

    public double FirstShare
    {
        get => (double)GetValue(FirstShareProperty);
        set => SetValue(FirstShareProperty, value);
    }

    public double StackedFirstShare
    {
        get => (double)GetValue(StackedFirstShareProperty);
        set => SetValue(StackedFirstShareProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    /// <summary>
    /// Whether the last measure/arrange placed the two panes side by side. Purely
    /// informational — the panel figures it out itself.
    /// </summary>
    public bool IsSideBySide { get; private set; }

    /// <summary>
    /// Measures only the first two visible children; with two, the layout math lives in Layout so
    /// measure and arrange agree on the rects.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        (var first, var second) = Visible();
        if (first is null)
        {
            // No visible child at all: this panel collapses.
            return new Size();
        }

        if (second is null)
        {
            // A single visible child just fills this panel, it is not split.
            first.Measure(available);
            return Clamp(first.DesiredSize, available);
        }

        (Rect firstRect, Rect secondRect) = Layout(available, first, second, measuring: true);

        // A bounded axis reports the full available size, so the panel always claims all of the
        // space it is given; an unbounded axis falls back to the pane extents.
        double width = double.IsInfinity(available.Width)
            ? Math.Max(firstRect.Right, secondRect.Right)
            : available.Width;
        double height = double.IsInfinity(available.Height)
            ? Math.Max(firstRect.Bottom, secondRect.Bottom)
            : available.Height;

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        (var first, var second) = Visible();
        if (first is null)
        {
            return finalSize;
        }

        if (second is null)
        {
            first.Arrange(new Rect(finalSize));
            return finalSize;
        }

        (Rect firstRect, Rect secondRect) = Layout(finalSize, first, second, measuring: false);

        first.Arrange(firstRect);
        second.Arrange(secondRect);

        return finalSize;
    }

    /// <summary>
    /// Single source of truth for pane placement, shared by Measure and Arrange so the
    /// panel always reports back the exact rects it lays its children out in.
    /// </summary>
    private (Rect First, Rect Second) Layout(Size size, UIElement first, UIElement second, bool measuring)
    {
        double gap = Gap;

        // An infinite width counts as wide, so a horizontally scrolling host always sees the
        // side-by-side layout and never the stacked one.
        IsSideBySide = double.IsInfinity(size.Width) || size.Width >= Breakpoint;
        if (IsSideBySide)
        {
            // Without a width to split, the breakpoint stands in as the row width. With defaults:
            // (880 - 16) * 0.62 = 535.68 for the first pane and 328.32 for the second.
            double total = double.IsInfinity(size.Width) ? Breakpoint : size.Width;
            // Clamped at zero so a gap wider than the panel cannot yield negative sizes.
            double firstWidth = Math.Max(0, (total - gap) * FirstShare);
            double secondWidth = Math.Max(0, total - gap - firstWidth);

            // Arrange reuses the DesiredSize values from the last measure instead of measuring
            // again.
            if (measuring)
            {
                first.Measure(new Size(firstWidth, size.Height));
                second.Measure(new Size(secondWidth, size.Height));
            }

            // With an unbounded height, both panes get the taller desired height, so the two cards
            // line up on the same row height.
            double height = double.IsInfinity(size.Height)
                ? Math.Max(first.DesiredSize.Height, second.DesiredSize.Height)
                : size.Height;

            return (
                new Rect(0, 0, firstWidth, height),
                new Rect(firstWidth + gap, 0, secondWidth, height));
        }

        // Stacked mode with an infinite width is never reached here, since that case is side by
        // side; the zero guard only keeps the rect finite.
        double width = double.IsInfinity(size.Width) ? 0 : size.Width;
        if (double.IsInfinity(size.Height))
        {
            // Unbounded height: let each child measure at its own natural height and
            // stack them there.
            if (measuring)
            {
                first.Measure(new Size(width, double.PositiveInfinity));
                second.Measure(new Size(width, double.PositiveInfinity));
            }

            double firstHeightNatural = first.DesiredSize.Height;
            return (
                new Rect(0, 0, width, firstHeightNatural),
                new Rect(0, firstHeightNatural + gap, width, second.DesiredSize.Height));
        }

        // The gap comes off before the split. For 600 high: 584 * 0.58 = 338.72 for the top pane
        // and 245.28 for the bottom one.
        double totalHeight = Math.Max(0, size.Height - gap);
        double firstHeight = Math.Max(0, totalHeight * StackedFirstShare);
        double secondHeight = Math.Max(0, totalHeight - firstHeight);

        if (measuring)
        {
            first.Measure(new Size(width, firstHeight));
            second.Measure(new Size(width, secondHeight));
        }

        return (
            new Rect(0, 0, width, firstHeight),
            new Rect(0, firstHeight + gap, width, secondHeight));
    }

    /// <summary>
    /// Collapsed children are skipped; Hidden ones still occupy a pane. Returns null for each
    /// missing pane.
    /// </summary>
    private (UIElement? First, UIElement? Second) Visible()
    {
        List<UIElement> visible = InternalChildren
            .Cast<UIElement>()
            .Where(c => c.Visibility != Visibility.Collapsed)
            // Two-pane container: anything past the second visible child is ignored.
            .Take(2)
            .ToList();

        return (visible.ElementAtOrDefault(0), visible.ElementAtOrDefault(1));
    }

    /// <summary>
    /// A bounded axis takes the full available size, and an unbounded one takes the child's desired
    /// size.
    /// </summary>
    private static Size Clamp(Size desired, Size available) => new(
        double.IsInfinity(available.Width) ? desired.Width : available.Width,
        double.IsInfinity(available.Height) ? desired.Height : available.Height);
}
