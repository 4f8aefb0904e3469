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
        public EntityCollectionSettings()
        {
            this.NotifyListItemPropertyChanged = true;
        }

        /// <summary>
        /// When true, a property change of an item is raised as a Replace of that item.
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
            get
            {
                return this.memento;
            }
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
                this.Hook(item);
                this.AttachItem(item);
            }

            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Dispose()
        {
            foreach (var item in this)
            {
                this.Unhook(item);
            }

            this.memento = null;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            this.Hook(item);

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
            this.Unhook(item);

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

        private void Hook(T item)
        {
            var notifying = item as INotifyPropertyChanged;
            if (notifying != null)
            {
                notifying.PropertyChanged += this.OnItemPropertyChanged;
            }
        }

        private void Unhook(T item)
        {
            var notifying = item as INotifyPropertyChanged;
            if (notifying != null)
            {
                notifying.PropertyChanged -= this.OnItemPropertyChanged;
            }
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (this.Settings.NotifyListItemPropertyChanged)
            {
                var index = this.IndexOf((T)sender);
                if (index >= 0)
                {
                    this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, sender, sender, index));
                }
            }
        }
    }
}
