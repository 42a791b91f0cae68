/*
 * Builds a pager bar from a Previous button, a centered page-count caption and a Next button, and
 * drives it from an IPager. When Pager is set, the buttons take its commands, and each property
 * change it raises refreshes the bar's visibility, caption and help text. When Target is set, each
 * change in the target's size works out how many rows fit and writes that into the pager's
 * PageSize. RowHeight and ReservedHeight feed the same sum.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Miravex.PcCare.App.Mvvm;

namespace Miravex.PcCare.App.Views.Controls;

/// <summary>Previous/Next buttons around a centered "1 of 4" page count; collapses to zero height on a single page.</summary>
public sealed class PagerBar : Grid
{
    public static readonly DependencyProperty PagerProperty =
        DependencyProperty.Register(nameof(Pager), typeof(IPager), typeof(PagerBar),
            new PropertyMetadata(null, (d, e) => ((PagerBar)d).OnPagerChanged(e.OldValue as IPager, e.NewValue as IPager)));
    /// <summary>The list whose height decides the page size.</summary>
    public static readonly DependencyProperty TargetProperty =
        DependencyProperty.Register(nameof(Target), typeof(FrameworkElement), typeof(PagerBar),
            new PropertyMetadata(null, (d, e) => ((PagerBar)d).OnTargetChanged(e.OldValue as FrameworkElement, e.NewValue as FrameworkElement)));
    public static readonly DependencyProperty RowHeightProperty =
        DependencyProperty.Register(nameof(RowHeight), typeof(double), typeof(PagerBar),
            new PropertyMetadata(44.0, (d, _) => ((PagerBar)d).FitPageSize()));
    /// <summary>Everything above the rows inside the scroll viewer — margins and controls that eat height but not rows.</summary>
    public static readonly DependencyProperty ReservedHeightProperty =
        DependencyProperty.Register(nameof(ReservedHeight), typeof(double), typeof(PagerBar),
            new PropertyMetadata(0.0, (d, _) => ((PagerBar)d).FitPageSize()));
    public static readonly DependencyProperty ShowsButtonsProperty =
        DependencyProperty.Register(nameof(ShowsButtons), typeof(bool), typeof(PagerBar),
            new PropertyMetadata(true, (d, _) => ((PagerBar)d).Update()));
    public static readonly DependencyProperty ItemNameProperty =
        DependencyProperty.Register(nameof(ItemName), typeof(string), typeof(PagerBar), new PropertyMetadata("items"));

    private readonly TextBlock _text;
    private readonly Button _previous, _next;

    public PagerBar()
    {
        // The outer columns size to their buttons and the middle star column takes the rest, so a
        // long caption trims with an ellipsis rather than pushing the buttons off.
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _previous = MakeButton("\uE76B", "Previous");
        _next = MakeButton("\uE76C", "Next");
        _text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _text.SetResourceReference(StyleProperty, "Text.Caption");
        // _previous is never given a column, so it stays in the default column 0.
        SetColumn(_text, 1);
        SetColumn(_next, 2);

        Children.Add(_previous);
        Children.Add(_text);
        Children.Add(_next);
        AutomationProperties.SetName(this, "Pages");
        // With no Pager yet, Update collapses the bar and blanks the caption, so nothing shows
        // until a pager is bound.
        Update();
    }

    public IPager? Pager
    {
        get => (IPager?)GetValue(PagerProperty);
        set => SetValue(PagerProperty, value);
    }

    public FrameworkElement? Target
    {
        get => (FrameworkElement?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    public double RowHeight
    {
        get => (double)GetValue(RowHeightProperty);
        set => SetValue(RowHeightProperty, value);
    }

    public double ReservedHeight
    {
        get => (double)GetValue(ReservedHeightProperty);
        set => SetValue(ReservedHeightProperty, value);
    }

    /// <summary>When off, the bar stays collapsed whatever the page count.</summary>
    public bool ShowsButtons
    {
        get => (bool)GetValue(ShowsButtonsProperty);
        set => SetValue(ShowsButtonsProperty, value);
    }

    /// <summary>The noun that follows the total count in the bar's help text.</summary>
    public string ItemName
    {
        get => (string)GetValue(ItemNameProperty);
        set => SetValue(ItemNameProperty, value);
    }

    private Button MakeButton(string glyph, string name)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new TextBlock { Text = glyph, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "Font.Icons");
        var caption = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center };
        // Next puts its caption before the icon and Previous puts the icon first. The 8-pixel
        // margin sits on the side that faces the icon.
        if (name == "Next")
        {
            caption.Margin = new Thickness(0, 0, 8, 0);
            content.Children.Add(caption);
            content.Children.Add(icon);
        }
        else
        {
            caption.Margin = new Thickness(8, 0, 0, 0);
            content.Children.Add(icon);
            content.Children.Add(caption);
        }
        var button = new Button { Content = content };
        button.SetResourceReference(StyleProperty, "Button.Secondary");
        // Screen readers hear "Next page" or "Previous page", which says more than the visible
        // caption.
        AutomationProperties.SetName(button, name == "Next" ? "Next page" : "Previous page");
        return button;
    }

    private void OnPagerChanged(IPager? oldPager, IPager? newPager)
    {
        // Unhooking the old pager stops it from updating this bar after it is replaced. Pagers
        // that don't implement INotifyPropertyChanged are refreshed only when Pager or
        // ShowsButtons changes.
        if (oldPager is INotifyPropertyChanged oldChanged) oldChanged.PropertyChanged -= OnPagerPropertyChanged;
        if (newPager is INotifyPropertyChanged newChanged) newChanged.PropertyChanged += OnPagerPropertyChanged;
        // A null pager leaves both buttons with no command.
        _previous.Command = newPager?.PreviousCommand;
        _next.Command = newPager?.NextCommand;
        // A new pager is sized at once from the target's current height, so it doesn't wait for
        // the next resize.
        FitPageSize();
        Update();
    }

    /// <summary>
    /// Every property change runs the full refresh, whichever property it names.
    /// </summary>
    private void OnPagerPropertyChanged(object? sender, PropertyChangedEventArgs e) => Update();

    private void OnTargetChanged(FrameworkElement? oldTarget, FrameworkElement? newTarget)
    {
        // Moving the size handler from the old target to the new one means only the current target
        // resizes the pages.
        if (oldTarget is not null) oldTarget.SizeChanged -= OnTargetSizeChanged;
        if (newTarget is not null) newTarget.SizeChanged += OnTargetSizeChanged;
        FitPageSize();
    }

    private void OnTargetSizeChanged(object sender, SizeChangedEventArgs e) => FitPageSize();

    private void FitPageSize()
    {
        // Skips the update while there is no pager, the target hasn't been laid out yet
        // (ActualHeight 0), or RowHeight isn't positive, which would divide by zero.
        if (Pager is not { } pager || Target is not { ActualHeight: > 0 } target || RowHeight <= 0) return;
        // Example: height 500, reserved 60, row 44 gives floor(440 / 44) = 10 rows. Height 470
        // gives floor(9.3) = 9. If the reserved space is larger than the height, the result is
        // negative and Max raises it to 1.
        pager.PageSize = System.Math.Max(1, (int)System.Math.Floor((target.ActualHeight - ReservedHeight) / RowHeight));
    }

    private void Update()
    {
        var pager = Pager;
        // The bar is visible only when ShowsButtons is on, a pager is set and that pager has more
        // than one page.
        Visibility = !ShowsButtons ? Visibility.Collapsed
            : pager is not null && pager.HasMultiplePages ? Visibility.Visible : Visibility.Collapsed;
        _text.Text = pager?.PageText ?? "";
        // For example, PageText "1 of 4", TotalCount 87 and the default ItemName give "1 of 4, 87
        // items". ItemName has no change callback, so a new noun only shows at the next Update.
        AutomationProperties.SetHelpText(this, pager is null ? "" : $"{pager.PageText}, {pager.TotalCount} {ItemName}");
    }
}
