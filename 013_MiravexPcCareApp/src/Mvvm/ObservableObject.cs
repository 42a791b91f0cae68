using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Miravex.PcCare.App.Mvvm;

/// <summary>
/// MVVM base for ViewModels: change notification with value-equality guard. No view logic
/// (dialogs, windows, control access) belongs in a ViewModel — it talks to services, not
/// controls.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Sets the backing field and raises PropertyChanged only on an actual change.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise nothing, which stops feedback loops through two-way bindings.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        Raise(propertyName);
        return true;
    }

    protected void Raise([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Raises change for several dependent properties at once.</summary>
    protected void Raise(params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            // Each name raises its own event; listeners see them one by one in the given order.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
