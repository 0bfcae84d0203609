using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GuiTestStudio.ViewModels;

/// <summary>Basis für ViewModels mit Änderungsbenachrichtigung.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Sets the field and raises PropertyChanged; an equal value (records compare by value) changes
    /// nothing and returns false.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
