/*
 * Lays out visible children row by row in a grid whose column count comes from the available
 * width, MinColumnWidth and MaxColumns. MeasureOverride does all the placement work. It picks the
 * column count and gives each child a row, a start column and a span. It records row heights and
 * grows rows holding Fill children into spare bounded height. ArrangeOverride only reads the
 * _placements and _rowHeights state left by the last measure, so it depends on that pass having
 * run first. Columns and RequiredHeight expose results of the most recent measure.
 */
using System.Windows;
using System.Windows.Controls;

namespace Miravex.PcCare.App.Views.Controls;

/// <summary>
/// A custom panel arranging its children as a responsive bento grid: the column count
/// follows the available width and each child spans 1..N columns (or takes a full row).
/// WPF has no built-in <c>WrapGrid</c>, and its <c>Grid</c> requires fixed columns, so
/// this panel owns the layout math itself.
/// </summary>
public sealed class BentoGrid : Panel
{
    /// <summary>
    /// One entry per visible child, in child order; cleared and rebuilt on every measure and read
    /// by arrange.
    /// </summary>
    private readonly List<Placement> _placements = [];
    /// <summary>
    /// Height of each row: its tallest measured child, plus any share of spare height given to fill
    /// rows.
    /// </summary>
    private readonly List<double> _rowHeights = [];

    /// <summary>Target tile width; the column count is whatever fits at this width.</summary>
    public static readonly DependencyProperty MinColumnWidthProperty =
        DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(BentoGrid),
            new FrameworkPropertyMetadata(280d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Upper limit on columns; values below 1 are treated as 1 by the clamp in MeasureOverride.
    /// </summary>
    public static readonly DependencyProperty MaxColumnsProperty =
        DependencyProperty.Register(nameof(MaxColumns), typeof(int), typeof(BentoGrid),
            new FrameworkPropertyMetadata(3, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(BentoGrid),
            new FrameworkPropertyMetadata(14d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Requested column span; clamped to 1..columns at measure time, so a span of 5 in a 3-column
    /// layout takes the whole row.
    /// </summary>
    public static readonly DependencyProperty SpanProperty =
        DependencyProperty.RegisterAttached("Span", typeof(int), typeof(BentoGrid),
            new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    /// <summary>
    /// Marks a child whose row absorbs spare height when the available height is bounded.
    /// </summary>
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.RegisterAttached("Fill", typeof(bool), typeof(BentoGrid),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    /// <summary>
    /// Starts the child on a new row even if the current row has room; has no effect when the child
    /// would already be first in its row.
    /// </summary>
    public static readonly DependencyProperty BreakProperty =
        DependencyProperty.RegisterAttached("Break", typeof(bool), typeof(BentoGrid),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    /// <summary>
    /// Replaces Span whenever fewer than MaxColumns columns fit; 0 means no override.
    /// </summary>
    public static readonly DependencyProperty NarrowSpanProperty =
        DependencyProperty.RegisterAttached("NarrowSpan", typeof(int), typeof(BentoGrid),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public double MinColumnWidth
    {
        get => (double)GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    public int MaxColumns
    {
        get => (int)GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    public static int GetSpan(DependencyObject d) => (int)d.GetValue(SpanProperty);
    public static void SetSpan(DependencyObject d, int value) => d.SetValue(SpanProperty, value);
    public static bool GetFill(DependencyObject d) => (bool)d.GetValue(FillProperty);
    public static void SetFill(DependencyObject d, bool value) => d.SetValue(FillProperty, value);
    public static bool GetBreak(DependencyObject d) => (bool)d.GetValue(BreakProperty);
    public static void SetBreak(DependencyObject d, bool value) => d.SetValue(BreakProperty, value);
    public static int GetNarrowSpan(DependencyObject d) => (int)d.GetValue(NarrowSpanProperty);
    public static void SetNarrowSpan(DependencyObject d, int value) => d.SetValue(NarrowSpanProperty, value);

    /// <summary>Columns used by the most recent measure pass (for tests/diagnostics).</summary>
    public int Columns { get; private set; }

    /// <summary>Total height the laid-out grid needs, for surfaces that need a concrete height.</summary>
    public double RequiredHeight { get; private set; }

    protected override Size MeasureOverride(Size available)
    {
        // With unbounded width the grid assumes exactly MaxColumns columns at MinColumnWidth.
        double width = double.IsInfinity(available.Width)
            ? MinColumnWidth * MaxColumns + Gap * (MaxColumns - 1)
            : available.Width;

        double gap = Gap;
        // The added gap accounts for n columns needing only n-1 gaps: width 900, gap 14,
        // MinColumnWidth 280 gives floor(914/294) = 3 columns, while width 500 gives
        // floor(514/294) = 1.
        int columns = Math.Clamp((int)Math.Floor((width + gap) / (MinColumnWidth + gap)), 1, Math.Max(1, MaxColumns));
        Columns = columns;
        // For width 900 and 3 columns: (900 - 28) / 3 ≈ 290.67 per column.
        double columnWidth = Math.Max(0, (width - gap * (columns - 1)) / columns);

        _placements.Clear();
        _rowHeights.Clear();

        int row = 0;
        int used = 0;
        var fillRows = new HashSet<int>();

        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            int span = Math.Clamp(columns < MaxColumns && GetNarrowSpan(child) > 0 ? GetNarrowSpan(child) : GetSpan(child), 1, columns);

            // Wraps only when the current row already holds something, so a child is never pushed
            // down and leaves an empty row behind.
            if (used > 0 && (used + span > columns || GetBreak(child)))
            {
                row++;
                used = 0;
            }

            while (_rowHeights.Count <= row)
            {
                _rowHeights.Add(0);
            }

            // Span 2 at column width 290.67 and gap 14 gives 2 × 290.67 + 14 ≈ 595.33.
            double childWidth = span * columnWidth + (span - 1) * gap;
            // A Fill child with a positive MinHeight is first measured at exactly that height and
            // measured again at its row's final height further down. Other children are measured
            // with unbounded height and count with their desired height.
            bool measuredAtMinHeight = GetFill(child) && child is FrameworkElement minHeightElement && minHeightElement.MinHeight > 0;
            double measuredHeight;
            if (measuredAtMinHeight)
            {
                fillRows.Add(row);
                measuredHeight = ((FrameworkElement)child).MinHeight;
                child.Measure(new Size(childWidth, measuredHeight));
            }
            else if (GetFill(child))
            {
                fillRows.Add(row);
                child.Measure(new Size(childWidth, double.PositiveInfinity));
                measuredHeight = child.DesiredSize.Height;
            }
            else
            {
                child.Measure(new Size(childWidth, double.PositiveInfinity));
                measuredHeight = child.DesiredSize.Height;
            }

            _rowHeights[row] = Math.Max(_rowHeights[row], measuredHeight);
            _placements.Add(new Placement(child, row, used, span, measuredAtMinHeight));

            used += span;
        }

        int rowCount = _rowHeights.Count;
        // Computed before spare height is spread, so it reflects the content's natural height.
        RequiredHeight = _rowHeights.Sum() + Math.Max(0, rowCount - 1) * gap;

        // With a bounded height, spread any spare height evenly over the rows holding fill cards.
        if (!double.IsInfinity(available.Height) && fillRows.Count > 0)
        {
            // Spare height is split evenly, for example 120 over two fill rows gives 60 each. A
            // row holding several fill children counts once because fillRows is a set.
            double extra = available.Height - RequiredHeight;
            if (extra > 0)
            {
                foreach (int fillRow in fillRows)
                {
                    _rowHeights[fillRow] += extra / fillRows.Count;
                }
            }
        }

        // Fill cards with a minimum height are re-measured at their row's final height.
        foreach (Placement placement in _placements)
        {
            if (placement.MeasuredAtMinHeight)
            {
                // Re-measured at the height the row will actually be arranged at.
                placement.Element.Measure(new Size(placement.Span * columnWidth + (placement.Span - 1) * gap, _rowHeights[placement.Row]));
            }
        }

        double totalHeight = _rowHeights.Sum() + Math.Max(0, rowCount - 1) * gap;
        return new Size(double.IsInfinity(available.Width) ? width : available.Width, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double gap = Gap;
        // Reuses the column count from the last measure; the Max guards against 0 before any
        // measure has run.
        int columns = Math.Max(1, Columns);
        // Column width is recomputed from the final width, so tiles stretch or shrink to that
        // width while keeping the column count chosen at measure.
        double columnWidth = Math.Max(0, (finalSize.Width - gap * (columns - 1)) / columns);

        var rowOffsets = new double[_rowHeights.Count];
        for (int i = 1; i < rowOffsets.Length; i++)
        {
            // Each row's top is the previous row's top plus that row's height plus the gap.
            rowOffsets[i] = rowOffsets[i - 1] + _rowHeights[i - 1] + gap;
        }

        foreach (Placement placement in _placements)
        {
            double x = placement.Column * (columnWidth + gap);
            double width = placement.Span * columnWidth + (placement.Span - 1) * gap;
            // Every child gets its row's full height, so shorter children are stretched to the
            // tallest in the row.
            placement.Element.Arrange(new Rect(x, rowOffsets[placement.Row], width, _rowHeights[placement.Row]));
        }

        return finalSize;
    }

    private sealed record Placement(UIElement Element, int Row, int Column, int Span, bool MeasuredAtMinHeight);
}
