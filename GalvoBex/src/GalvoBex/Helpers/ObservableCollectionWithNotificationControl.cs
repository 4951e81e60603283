/*
 * Extends ObservableCollection<T> with a public switch that silences CollectionChanged events, and
 * a bulk RemoveAll that edits the inner list directly and then raises one Count, one indexer and
 * one Reset notification instead of one event per removed item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;

namespace GalvoBex.Helpers
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class ObservableCollectionWithNotificationControl<T> : ObservableCollection<T>
    {
        /// <summary>
        /// While true, every CollectionChanged event is dropped, including the Reset from
        /// RemoveAll, but the Count and Item[] property notifications still fire.
        /// </summary>
        public bool SuppressNotification = false;

        public void RemoveAll(Predicate<T> predicate)
        {
            // Throws InvalidOperationException if called from inside a CollectionChanged handler
            // while more than one handler is attached.
            CheckReentrancy();
            // Matches are copied with ToList first so the list is not changed while it is being
            // enumerated; removing through Items raises no per-item events.
            this.Items.Where(x => predicate(x)).ToList().ForEach(item => this.Items.Remove(item));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public ObservableCollectionWithNotificationControl()
        {
        }

        public ObservableCollectionWithNotificationControl(List<T> list)
            : base(list)
        {
        }

        public ObservableCollectionWithNotificationControl(IEnumerable<T> collection)
            : base(collection)
        {
        }

        //our customized collection changing
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {

            if (!SuppressNotification)
                base.OnCollectionChanged(e);
        }
    }
}
