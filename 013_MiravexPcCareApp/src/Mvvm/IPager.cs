namespace Miravex.PcCare.App.Mvvm;

/// <summary>
/// Pagination view contract that paging controls bind to.
/// </summary>
public interface IPager
{
    /// <summary>
    /// PageSize is the only settable member here; every other value is read-only to bindings.
    /// </summary>
    int Page { get; }
    int PageCount { get; }
    int PageSize { get; set; }
    int TotalCount { get; }
    bool HasMultiplePages { get; }
    string PageText { get; }
    System.Windows.Input.ICommand NextCommand { get; }
    System.Windows.Input.ICommand PreviousCommand { get; }
}
