/*
 * Shared INotifyPropertyChanged base. SetProperty stores a value and raises PropertyChanged only
 * when the value differs by object.Equals, and it returns whether anything changed so callers can
 * run follow-up work.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorvoDex.Core.Models;

public class ModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
