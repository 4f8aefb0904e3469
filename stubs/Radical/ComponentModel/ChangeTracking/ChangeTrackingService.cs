// Stand-in for the Radical framework's change tracking service (Topics.Radical.ComponentModel.ChangeTracking).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Topics.Radical.Windows.Presentation;

namespace Topics.Radical.ComponentModel.ChangeTracking
{
    public class ChangeTrackingService : IChangeTrackingService
    {
        private readonly object syncRoot = new object();
        private readonly List<Change> changes = new List<Change>();
        private readonly List<AtomicOperation> operations = new List<AtomicOperation>();
        private readonly List<AbstractMementoViewModel> attached = new List<AbstractMementoViewModel>();
        private ItemAddedChange newItemScope;
        private volatile bool isUndoing;

        public IAtomicOperation BeginAtomicOperation()
        {
            var operation = new AtomicOperation(this);
            lock (this.syncRoot)
            {
                this.operations.Add(operation);
            }

            return operation;
        }

        public void Undo()
        {
            Change last;
            lock (this.syncRoot)
            {
                var list = this.CurrentList;
                if (list.Count == 0)
                {
                    return;
                }

                last = list[list.Count - 1];
                list.RemoveAt(list.Count - 1);
            }

            this.Revert(last);
        }

        public IEnumerable<T> GetNewItems<T>()
        {
            return this.Replay().New.OfType<T>().ToArray();
        }

        public IEnumerable<T> GetChangedItems<T>()
        {
            return this.Replay().Changed.OfType<T>().ToArray();
        }

        public IEnumerable<T> GetDeletedItems<T>()
        {
            return this.Replay().Deleted.OfType<T>().ToArray();
        }

        public bool AcceptChanges()
        {
            var e = new CancelEventArgs();
            foreach (var viewModel in this.AttachedViewModels())
            {
                viewModel.RaiseAcceptingChanges(e);
                if (e.Cancel)
                {
                    return false;
                }
            }

            this.TakeAll();

            foreach (var viewModel in this.AttachedViewModels())
            {
                viewModel.RaiseChangesAccepted();
            }

            return true;
        }

        public bool RejectChanges()
        {
            var e = new CancelEventArgs();
            foreach (var viewModel in this.AttachedViewModels())
            {
                viewModel.RaiseRejectingChanges(e);
                if (e.Cancel)
                {
                    return false;
                }
            }

            this.Revert(new CompositeChange(this.TakeAll()));
            return true;
        }

        internal bool IsUndoing
        {
            get { return this.isUndoing; }
        }

        internal void Record(Change change)
        {
            if (this.isUndoing)
            {
                return;
            }

            lock (this.syncRoot)
            {
                this.CurrentList.Add(change);
            }
        }

        /// <summary>
        /// View models attached until the scope is disposed count as new with the added item.
        /// </summary>
        internal IDisposable BeginNewItemScope(ItemAddedChange change)
        {
            ItemAddedChange previous;
            lock (this.syncRoot)
            {
                previous = this.newItemScope;
                this.newItemScope = change;
            }

            return new Scope(() =>
            {
                lock (this.syncRoot)
                {
                    this.newItemScope = previous;
                }
            });
        }

        internal void Attach(AbstractMementoViewModel viewModel)
        {
            lock (this.syncRoot)
            {
                if (!this.attached.Contains(viewModel))
                {
                    this.attached.Add(viewModel);
                }

                if (this.newItemScope != null)
                {
                    this.newItemScope.NewEntities.Add(viewModel);
                }
            }
        }

        internal void Detach(AbstractMementoViewModel viewModel)
        {
            lock (this.syncRoot)
            {
                this.attached.Remove(viewModel);
            }
        }

        internal void Complete(AtomicOperation operation)
        {
            lock (this.syncRoot)
            {
                this.operations.Remove(operation);
                if (operation.Changes.Count > 0)
                {
                    this.CurrentList.Add(new CompositeChange(operation.Changes));
                }
            }
        }

        internal void Discard(AtomicOperation operation)
        {
            lock (this.syncRoot)
            {
                this.operations.Remove(operation);
            }

            this.Revert(new CompositeChange(operation.Changes));
        }

        private List<Change> CurrentList
        {
            get { return this.operations.Count > 0 ? this.operations[this.operations.Count - 1].Changes : this.changes; }
        }

        private AbstractMementoViewModel[] AttachedViewModels()
        {
            lock (this.syncRoot)
            {
                return this.attached.ToArray();
            }
        }

        /// <summary>
        /// Empties the service (open operations become inert) and gives every change in order.
        /// </summary>
        private List<Change> TakeAll()
        {
            lock (this.syncRoot)
            {
                var all = this.changes.Concat(this.operations.SelectMany(o => o.Changes)).ToList();
                this.changes.Clear();
                foreach (var operation in this.operations)
                {
                    operation.Close();
                }

                this.operations.Clear();
                return all;
            }
        }

        private void Revert(Change change)
        {
            this.isUndoing = true;
            try
            {
                change.Undo();
            }
            finally
            {
                this.isUndoing = false;
            }
        }

        /// <summary>
        /// Plays the recorded changes in order to find the new, deleted and changed entities.
        /// </summary>
        private ReplayResult Replay()
        {
            List<Change> all;
            lock (this.syncRoot)
            {
                all = this.changes.Concat(this.operations.SelectMany(o => o.Changes)).ToList();
            }

            var result = new ReplayResult();
            var addedWith = new Dictionary<object, List<object>>(ReferenceComparer.Instance);
            foreach (var change in CompositeChange.Flatten(all))
            {
                var property = change as PropertyValueChange;
                var added = change as ItemAddedChange;
                var removed = change as ItemRemovedChange;
                if (property != null)
                {
                    result.Changed.Add(property.Entity);
                }
                else if (added != null)
                {
                    if (!result.Deleted.Remove(added.Item))
                    {
                        result.New.Add(added.Item);
                        result.New.UnionWith(added.NewEntities);
                        addedWith[added.Item] = added.NewEntities;
                    }
                }
                else if (removed != null)
                {
                    if (result.New.Remove(removed.Item))
                    {
                        List<object> entities;
                        if (addedWith.TryGetValue(removed.Item, out entities))
                        {
                            result.New.ExceptWith(entities);
                        }
                    }
                    else
                    {
                        result.Deleted.Add(removed.Item);
                    }
                }
            }

            result.Changed.ExceptWith(result.New);
            result.Changed.ExceptWith(result.Deleted);
            return result;
        }

        private sealed class ReplayResult
        {
            public readonly HashSet<object> New = new HashSet<object>(ReferenceComparer.Instance);
            public readonly HashSet<object> Deleted = new HashSet<object>(ReferenceComparer.Instance);
            public readonly HashSet<object> Changed = new HashSet<object>(ReferenceComparer.Instance);
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        private sealed class Scope : IDisposable
        {
            private Action onDispose;

            public Scope(Action onDispose)
            {
                this.onDispose = onDispose;
            }

            public void Dispose()
            {
                var action = this.onDispose;
                this.onDispose = null;
                if (action != null)
                {
                    action();
                }
            }
        }
    }

    internal sealed class AtomicOperation : IAtomicOperation
    {
        private ChangeTrackingService owner;

        public AtomicOperation(ChangeTrackingService owner)
        {
            this.owner = owner;
            this.Changes = new List<Change>();
        }

        public List<Change> Changes { get; private set; }

        public void Complete()
        {
            var service = this.owner;
            this.owner = null;
            if (service != null)
            {
                service.Complete(this);
            }
        }

        /// <summary>
        /// Without Complete, undoes the operation's changes.
        /// </summary>
        public void Dispose()
        {
            var service = this.owner;
            this.owner = null;
            if (service != null)
            {
                service.Discard(this);
            }
        }

        internal void Close()
        {
            this.owner = null;
        }
    }

    internal abstract class Change
    {
        public abstract void Undo();
    }

    internal sealed class PropertyValueChange : Change
    {
        private readonly string propertyName;
        private readonly object oldValue;

        public PropertyValueChange(AbstractViewModel entity, string propertyName, object oldValue)
        {
            this.Entity = entity;
            this.propertyName = propertyName;
            this.oldValue = oldValue;
        }

        public AbstractViewModel Entity { get; private set; }

        public override void Undo()
        {
            this.Entity.RestorePropertyValue(this.propertyName, this.oldValue);
        }
    }

    /// <summary>
    /// A collection whose adds and removes can be undone.
    /// </summary>
    internal interface ITrackedCollection
    {
        void UndoAdd(object item);

        void UndoRemove(object item, int index);
    }

    internal sealed class ItemAddedChange : Change
    {
        private readonly ITrackedCollection collection;

        public ItemAddedChange(ITrackedCollection collection, object item)
        {
            this.collection = collection;
            this.Item = item;
            this.NewEntities = new List<object>();
        }

        public object Item { get; private set; }

        public List<object> NewEntities { get; private set; }

        public override void Undo()
        {
            this.collection.UndoAdd(this.Item);
        }
    }

    internal sealed class ItemRemovedChange : Change
    {
        private readonly ITrackedCollection collection;
        private readonly int index;

        public ItemRemovedChange(ITrackedCollection collection, object item, int index)
        {
            this.collection = collection;
            this.Item = item;
            this.index = index;
        }

        public object Item { get; private set; }

        public override void Undo()
        {
            this.collection.UndoRemove(this.Item, this.index);
        }
    }

    internal sealed class CompositeChange : Change
    {
        private readonly List<Change> changes;

        public CompositeChange(IEnumerable<Change> changes)
        {
            this.changes = changes.ToList();
        }

        public override void Undo()
        {
            for (var i = this.changes.Count - 1; i >= 0; i--)
            {
                this.changes[i].Undo();
            }
        }

        public static IEnumerable<Change> Flatten(IEnumerable<Change> changes)
        {
            foreach (var change in changes)
            {
                var composite = change as CompositeChange;
                if (composite == null)
                {
                    yield return change;
                }
                else
                {
                    foreach (var inner in Flatten(composite.changes))
                    {
                        yield return inner;
                    }
                }
            }
        }
    }
}
