/*
 * Gives view models a shared way to tell bindings that a property changed. A subclass's property
 * setter passes its backing field to Set, the compiler fills in the property's name, and the event
 * fires only when the stored value really differs. Raise and RaiseMany fire the event directly for
 * values computed from other state.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VelviRix.App.ViewModels
{
    /// <summary>
    /// Minimal base class for view models that raise property change notifications.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Assigns <paramref name="field"/> and raises <see cref="INotifyPropertyChanged.PropertyChanged"/> only when the value
        /// genuinely changed, so bindings do not re-evaluate (and writers do not write back) on no-op assignments.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // EqualityComparer<T>.Default uses the type's own Equals, so a reference type that
            // does not override it is compared by reference. The false result lets a caller skip
            // follow-up work on a no-op assignment.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }

        /// <summary>Raises <see cref="INotifyPropertyChanged.PropertyChanged"/> for the given property (caller by default).</summary>
        protected void Raise([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>Raises the change notification for several properties at once, e.g. after an initial configuration.</summary>
        protected void RaiseMany(params string[] names)
        {
            foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
