/*
 * Base for view models that raise PropertyChanged and also offer the same notifications as an
 * observable stream. Property setters call ChangeProperty, which stores the value and notifies
 * only when validator is true and the value differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reactive.Linq;

namespace Telmeria.Hubic.Sync.Miscellaneous
{
    public abstract class AViewModel : INotifyPropertyChanged
    {
        public readonly IObservable<PropertyChangedEventArgs> PropertyChanges;

        public event PropertyChangedEventHandler PropertyChanged;

        public AViewModel()
        {
            // Each subscriber to PropertyChanges attaches its own handler to PropertyChanged and
            // detaches it on unsubscribe. The sender is dropped, so only the event args flow.
            PropertyChanges = Observable.FromEvent<PropertyChangedEventHandler, PropertyChangedEventArgs>
                (handler => (s, e) => handler(e), h => PropertyChanged += h, h => PropertyChanged -= h);
        }

        protected bool ChangeProperty<T>(string property, ref T storage, T newValue, bool validator = true)
        {
            if (validator && !EqualityComparer<T>.Default.Equals(storage, newValue))
            {
                storage = newValue;

                NotifyPropertyChanged(property);

                return true;
            }

            return false;
        }

        protected bool ChangeProperty<T>(string property, ref T? storage, T newValue, bool validator = true) where T: struct
        {
            if (validator)
            {
                // An empty nullable always counts as changed, so giving null storage any value
                // notifies.
                if (!storage.HasValue || !EqualityComparer<T>.Default.Equals(storage.Value, newValue))
                {
                    storage = newValue;

                    NotifyPropertyChanged(property);

                    return true;
                }
            }

            return false;
        }

        protected void NotifyPropertyChanged(string property)
        {
            // Does nothing when no handler is attached.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
    }
}
