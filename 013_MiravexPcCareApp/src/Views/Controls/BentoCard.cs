/*
 * Turns a ContentControl into a dashboard tile by adding title, subtitle, glyph, tone, tint, info
 * text, optional header content and a corner radius as dependency properties. The static
 * constructor takes the card itself out of keyboard focus and tab order. A nested automation peer
 * reports the card to UI Automation as a Group. Its name is the explicit automation name when one
 * exists, otherwise the Title. Any object set as HeaderContent is attached as a logical child when
 * it is assigned. LogicalChildren then reports it next to Content, so it takes part in the logical
 * tree.
 */
using System.Collections;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Miravex.PcCare.App.Views.Controls;

/// <summary>
/// A themed dashboard tile: a glyph, a title + subtitle, and the card content.
/// </summary>
public sealed class BentoCard : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(BentoCard));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(BentoCard));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(BentoCard));

    /// <summary>
    /// Tone falls back to CardTone.Neutral until a value is set.
    /// </summary>
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(
            nameof(Tone), typeof(CardTone), typeof(BentoCard), new PropertyMetadata(CardTone.Neutral));

    public static readonly DependencyProperty IsTintedProperty =
        DependencyProperty.Register(nameof(IsTinted), typeof(bool), typeof(BentoCard));

    public static readonly DependencyProperty InfoProperty =
        DependencyProperty.Register(nameof(Info), typeof(string), typeof(BentoCard));

    /// <summary>
    /// The change callback runs on every new value and moves the logical-child link from the old
    /// header object to the new one.
    /// </summary>
    public static readonly DependencyProperty HeaderContentProperty =
        DependencyProperty.Register(nameof(HeaderContent), typeof(object), typeof(BentoCard), new PropertyMetadata(null, (d, e) => ((BentoCard)d).OnHeaderContentChanged(e.OldValue, e.NewValue)));

    /// <summary>Corner radius of the card; defaults to 14.</summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(
            nameof(CornerRadius), typeof(CornerRadius), typeof(BentoCard),
            new PropertyMetadata(new CornerRadius(14)));

    static BentoCard()
    {
        // These overrides apply to the BentoCard type only, so the card shell is skipped by focus
        // and Tab while its own content keeps its own settings.
        FocusableProperty.OverrideMetadata(typeof(BentoCard), new FrameworkPropertyMetadata(false));
        IsTabStopProperty.OverrideMetadata(typeof(BentoCard), new FrameworkPropertyMetadata(false));
    }

    /// <summary>
    /// Exposes the card to UI Automation as a group, named after its title when no
    /// explicit name is set.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new BentoCardAutomationPeer(this);

    /// <summary>
    /// The peer is created on demand by OnCreateAutomationPeer and reads the owning card each time
    /// it is queried.
    /// </summary>
    private sealed class BentoCardAutomationPeer(BentoCard owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;

        protected override string GetClassNameCore() => "BentoCard";

        protected override string GetNameCore()
        {
            string? name = base.GetNameCore();
            // A non-empty name from the base peer wins; null or empty falls through to Title.
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }

            // A null Title gives an empty string, so the peer never returns null as its name.
            return ((BentoCard)Owner).Title ?? "";
        }
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public CardTone Tone
    {
        get => (CardTone)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public bool IsTinted
    {
        get => (bool)GetValue(IsTintedProperty);
        set => SetValue(IsTintedProperty, value);
    }

    /// <summary>Optional secondary info text.</summary>
    public string Info
    {
        get => (string)GetValue(InfoProperty);
        set => SetValue(InfoProperty, value);
    }

    /// <summary>Optional extra content in the header.</summary>
    public object? HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    private void OnHeaderContentChanged(object? oldValue, object? newValue)
    {
        // The old value is detached before the new one is attached, so replacing one header leaves
        // only the new object as a logical child; setting null only detaches.
        if (oldValue is not null) RemoveLogicalChild(oldValue);
        if (newValue is not null) AddLogicalChild(newValue);
    }

    // Report the HeaderContent as a logical child alongside Content.
    protected override IEnumerator LogicalChildren
    {
        get
        {
            // A fresh list is built on each read: base children (the Content) first, then
            // HeaderContent when set. The null check covers a base with no enumerator.
            List<object> children = new();
            IEnumerator? baseChildren = base.LogicalChildren;
            while (baseChildren is not null && baseChildren.MoveNext()) children.Add(baseChildren.Current);
            if (HeaderContent is not null) children.Add(HeaderContent);
            return children.GetEnumerator();
        }
    }
}
