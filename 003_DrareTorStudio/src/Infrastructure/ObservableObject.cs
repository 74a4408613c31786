/*
 * Gives view-models change notification. SetProperty writes a backing field and raises
 * PropertyChanged only when the default equality comparer finds the new value different. The
 * compiler fills in the caller's property name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DrareTor.Studio.Infrastructure;

/// <summary>Base class of the Studio's view-models: raises <see cref="PropertyChanged"/> for changed properties.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns true only when the field changed, so callers can chain follow-up work on a real
    /// change.
    /// </summary>
    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
