using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Miravex.PcCare.App.Mvvm;

namespace Miravex.PcCare.App.ViewModels;

/// <summary>
/// A page in the main window's navigation: a heading, a short description,
/// a glyph and a sidebar group, plus a set of commands.
/// </summary>
public abstract class PageViewModel : ObservableObject
{
    public abstract string Title { get; }
    public abstract string Subtitle { get; }
    public abstract string Glyph { get; }
    /// <summary>Which sidebar section the page belongs to.</summary>
    public abstract string Group { get; }

    public virtual bool ShowHeader => true;

    /// <summary>False only for the Overview page, which is the trial lock screen itself.</summary>
    public virtual bool RequiresToolAccess => true;

    public virtual ICommand? CancelCommand => null;

    public virtual ICommand? RefreshCommand => null;

    /// <summary>Called every time the page becomes visible.</summary>
    public virtual Task OnNavigatedToAsync() => Task.CompletedTask;

    public virtual void OnNavigatedFrom()
    {
    }

    /// <summary>
    /// Runs an action on the UI thread, for callbacks that may arrive on a
    /// background thread.
    /// </summary>
    protected static void OnUi(Action action)
    {
        // Application.Current can be null, for example when no WPF application is running.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // With no application or dispatcher, the action simply runs inline. This is the case
        // outside a running WPF app.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            // Posted, not blocked on — a dialog may be pending and waiting for
            // ShowDialog to pump, and blocking here would stall that pump.
            dispatcher.BeginInvoke(action);
        }
    }
}
