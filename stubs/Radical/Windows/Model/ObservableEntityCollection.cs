// Stand-in for the Radical framework's change-tracked collection (Topics.Radical.Windows.Model.ObservableEntityCollection).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Topics.Radical.ComponentModel.ChangeTracking;

namespace Topics.Radical.Windows.Model
{
    public class EntityCollectionSettings
    {
        /// <summary>
        /// The collection raises no change of its own for an item's property change, so false,
        /// the only value the program sets, is what it does in any case.
        /// </summary>
        public bool NotifyListItemPropertyChanged { get; set; }
    }

    /// <summary>
    /// An observable collection whose adds and removes are recorded in its change tracking service;
    /// the service is handed on to the items that take one.
    /// </summary>
    public class ObservableEntityCollection<T> : ObservableCollection<T>, IMemento, IDisposable, ITrackedCollection
    {
        private IChangeTrackingService memento;

        public ObservableEntityCollection()
        {
            this.Settings = new EntityCollectionSettings();
        }

        public ObservableEntityCollection(IEnumerable<T> items)
            : this()
        {
            this.BulkLoad(items);
        }

        public EntityCollectionSettings Settings { get; private set; }

        public IChangeTrackingService Memento
        {
            set
            {
                this.memento = value;
                foreach (var item in this)
                {
                    this.AttachItem(item);
                }
            }
        }

        /// <summary>
        /// Adds the items without recording them (they are existing ones), with one Reset
        /// notification.
        /// </summary>
        public void BulkLoad(IEnumerable<T> items)
        {
            this.CheckReentrancy();
            foreach (var item in items)
            {
                this.Items.Add(item);
                this.AttachItem(item);
            }

            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Dispose()
        {
            this.memento = null;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);

            var service = this.memento as ChangeTrackingService;
            if (service != null && !service.IsUndoing)
            {
                var change = new ItemAddedChange(this, item);
                service.Record(change);
                using (service.BeginNewItemScope(change))
                {
                    this.AttachItem(item);
                }
            }
            else
            {
                this.AttachItem(item);
            }
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);

            var service = this.memento as ChangeTrackingService;
            if (service != null)
            {
                service.Record(new ItemRemovedChange(this, item, index));
            }
        }

        void ITrackedCollection.UndoAdd(object item)
        {
            this.Remove((T)item);
        }

        void ITrackedCollection.UndoRemove(object item, int index)
        {
            this.Insert(Math.Min(index, this.Count), (T)item);
        }

        private void AttachItem(T item)
        {
            var child = item as IMemento;
            if (child != null && this.memento != null)
            {
                child.Memento = this.memento;
            }
        }
    }
}
