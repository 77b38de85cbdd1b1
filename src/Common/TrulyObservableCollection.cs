/*
 * ObservableCollection that also reports changes inside its items. It subscribes to each item's
 * PropertyChanged when the item is added and unsubscribes when it is removed. Each item change
 * becomes a Reset collection notification plus an ItemPropertyChanged event with the item as
 * sender.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace TellaLor.Common
{
    public class TrulyObservableCollection<T> : ObservableCollection<T>
        where T : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler ItemPropertyChanged;
        public TrulyObservableCollection()
            : base()
        {
            CollectionChanged += TrulyObservableCollection_CollectionChanged;
        }

        private void TrulyObservableCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (Object item in e.NewItems)
                {
                    (item as INotifyPropertyChanged).PropertyChanged += item_PropertyChanged;
                }
            }
            if (e.OldItems != null)
            {
                foreach (Object item in e.OldItems)
                {
                    (item as INotifyPropertyChanged).PropertyChanged -= item_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Clear raises Reset without OldItems, so its items are unsubscribed here first.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (T item in Items)
            {
                item.PropertyChanged -= item_PropertyChanged;
            }
            base.ClearItems();
        }

        /// <summary>
        /// Raising Reset re-enters the CollectionChanged handler, but Reset carries no NewItems or
        /// OldItems, so existing subscriptions are left as they are.
        /// </summary>
        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyCollectionChangedEventArgs arg = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
            OnCollectionChanged(arg);
            if (ItemPropertyChanged != null)
            {
                ItemPropertyChanged(sender, e);
            }
        }
    }
}
