/*
 * Shows this control only while the bound Items sequence has at least one element. If that
 * sequence raises collection-change events, each one rechecks it, so the list appears and
 * collapses as items come and go.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using Miravex.PcCare.App.Mvvm;

namespace Miravex.PcCare.App.Views.Controls;

/// <summary>A list that collapses whenever it has no items.</summary>
public partial class PlacementList : UserControl
{
	public static readonly DependencyProperty ItemsProperty =
		DependencyProperty.Register(nameof(Items), typeof(IEnumerable), typeof(PlacementList),
			new PropertyMetadata(null,
				(d, e) => ((PlacementList)d).OnItemsChanged(e.OldValue, e.NewValue)));

	public PlacementList()
	{
		InitializeComponent();
		// Items starts null and its callback only runs when a value is set, so the control has to
		// start collapsed here.
		Visibility = Visibility.Collapsed;
	}

	public IEnumerable Items
	{
		get => (IEnumerable)GetValue(ItemsProperty);
		set => SetValue(ItemsProperty, value);
	}

	private void OnItemsChanged(object? oldValue, object? newValue)
	{
		// The old collection's handler is removed so a replaced list no longer toggles this
		// control. Plain sequences are only rechecked when Items itself is replaced.
		if (oldValue is INotifyCollectionChanged oldCollection)
			oldCollection.CollectionChanged -= OnCollectionChanged;
		if (newValue is INotifyCollectionChanged newCollection)
			newCollection.CollectionChanged += OnCollectionChanged;

		UpdateVisibility();
	}

	private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => UpdateVisibility();

	/// <summary>
	/// Any stops at the first element. A null Items gives null, which isn't true, so the control
	/// collapses.
	/// </summary>
	private void UpdateVisibility() => Visibility = Items?.Cast<object?>().Any() == true ? Visibility.Visible : Visibility.Collapsed;
}
