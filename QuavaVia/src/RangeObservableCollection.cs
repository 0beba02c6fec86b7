using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace QuavaVia
{
    /// <summary>
    /// ObservableCollection that adds or removes a range of items with a single Reset
    /// notification, since WPF's collection views do not accept multi-item Add or Remove events.
    /// A range that changes nothing raises nothing.
    /// </summary>
    public class RangeObservableCollection<T> : ObservableCollection<T>
    {
        public RangeObservableCollection(IEnumerable<T> collection) : base(collection)
        {
        }

        public void AddRange(IEnumerable<T> items)
        {
            CheckReentrancy();

            // Copied first, so a range read from this collection itself does not change while it
            // is enumerated.
            var toAdd = items.ToList();
            if (toAdd.Count == 0)
            {
                return;
            }

            foreach (var item in toAdd)
            {
                Items.Add(item);
            }

            RaiseReset();
        }

        public void RemoveRange(IEnumerable<T> items)
        {
            CheckReentrancy();

            bool removed = false;
            foreach (var item in items.ToList())
            {
                removed |= Items.Remove(item);
            }

            if (removed)
            {
                RaiseReset();
            }
        }

        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
