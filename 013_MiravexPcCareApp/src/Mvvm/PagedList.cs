using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;

namespace Miravex.PcCare.App.Mvvm;

/// <summary>
/// An item list shown one page at a time with previous/next commands, so a long list does
/// not grow the window downwards without bound. <see cref="Reset"/> keeps the user's page
/// rather than bouncing them back to the top after every operation; when the list shrinks
/// below the current page, only that page is clamped to the new last one.
/// </summary>
public sealed class PagedList<T> : ObservableObject, IPager
{
    private List<T> _all = [];
    private int _page = 1;
    private int _pageSize;

    public PagedList(int pageSize = 8)
    {
        // A size below 1 becomes 1, so page arithmetic never divides by zero.
        _pageSize = Math.Max(1, pageSize);

        NextCommand = new RelayCommand(() => GoTo(_page + 1), () => _page < PageCount);
        PreviousCommand = new RelayCommand(() => GoTo(_page - 1), () => _page > 1);
    }

    /// <summary>The current page's items — a view cannot bind to a page index directly.</summary>
    public ObservableCollection<T> Items { get; } = [];

    public IReadOnlyList<T> All => _all;

    public int Page => _page;

    /// <summary>
    /// An empty list still counts as one page, so the text reads "Page 1 of 1" and the page is
    /// never 0. E.g. 17 items at 8 per page: ceil(2.125) = 3.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(_all.Count / (double)_pageSize));

    public int TotalCount => _all.Count;

    public bool HasMultiplePages => PageCount > 1;

    public bool IsEmpty => _all.Count == 0;

    /// <summary>The "Page n of m" text shown beside the pager's buttons.</summary>
    public string PageText => string.Format(CultureInfo.CurrentCulture, "Page {0} of {1}", _page, PageCount);

    public ICommand NextCommand { get; }
    public ICommand PreviousCommand { get; }

    /// <summary>
    /// Rows per page. Changing it keeps the first visible row in view rather than leaving
    /// the user wherever page N happened to start.
    /// </summary>
    public int PageSize
    {
        get => _pageSize;
        set
        {
            var clamped = Math.Max(1, value);
            if (clamped == _pageSize)
            {
                return;
            }

            // Worked example: page 3 at 8 per page starts at row 16; at size 5 it becomes page 16
            // / 5 + 1 = 4, which holds rows 15 to 19.
            var firstRow = (_page - 1) * _pageSize;
            _pageSize = clamped;
            _page = firstRow / clamped + 1;
            Refresh();
        }
    }

    /// <summary>Replaces the whole list. Revisits page 1 only when asked, e.g. on first load.</summary>
    public void Reset(IEnumerable<T> items, bool firstPage = false)
    {
        // Copied so later changes to the caller's sequence do not alter the pages.
        _all = [.. items];
        if (firstPage)
        {
            _page = 1;
        }

        Refresh();
    }

    /// <summary>Moves to the page holding <paramref name="item"/>; a no-op when it is not in the list.</summary>
    public void Reveal(T item)
    {
        // IndexOf finds the first equal item, so with duplicates the earliest one's page is
        // revealed.
        var index = _all.IndexOf(item);
        if (index < 0)
        {
            return;
        }

        GoTo(index / _pageSize + 1);
    }

    private void GoTo(int page)
    {
        _page = page;
        Refresh();
    }

    private void Refresh()
    {
        // Clamped on every refresh, which is what keeps the page valid after the list shrinks or
        // GoTo overshoots.
        _page = Math.Clamp(_page, 1, PageCount);

        Items.Clear();
        foreach (var item in _all.Skip((_page - 1) * _pageSize).Take(_pageSize))
        {
            Items.Add(item);
        }

        Raise(nameof(Page), nameof(PageCount), nameof(TotalCount), nameof(HasMultiplePages), nameof(IsEmpty), nameof(PageText), nameof(PageSize));
        // The Next and Previous commands depend on the page, so their enabled state is re-queried
        // here.
        CommandManager.InvalidateRequerySuggested();
    }
}
