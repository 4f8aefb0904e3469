// Stand-in for the Radical framework's change tracking contracts (Topics.Radical.ComponentModel.ChangeTracking).
using System;
using System.Collections.Generic;

namespace Topics.Radical.ComponentModel.ChangeTracking
{
    /// <summary>
    /// Records the changes of the view models and entity collections attached to it (through their
    /// Memento), undoes them, and accepts or rejects them all.
    /// </summary>
    public interface IChangeTrackingService
    {
        /// <summary>
        /// Changes made until the operation completes form one step; disposing it without
        /// completing undoes them.
        /// </summary>
        IAtomicOperation BeginAtomicOperation();

        /// <summary>
        /// Undoes the last step (inside the innermost open atomic operation, if any).
        /// </summary>
        void Undo();

        /// <summary>
        /// Items added to an attached collection (with the view models attached while adding them).
        /// </summary>
        IEnumerable<T> GetNewItems<T>();

        /// <summary>
        /// Attached view models with changed properties, neither new nor deleted.
        /// </summary>
        IEnumerable<T> GetChangedItems<T>();

        /// <summary>
        /// Items removed from an attached collection that were not new.
        /// </summary>
        IEnumerable<T> GetDeletedItems<T>();

        /// <summary>
        /// Calls OnAcceptingChanges on every attached view model (any can cancel), then forgets
        /// the changes and calls OnChangesAccepted. Gives false when canceled.
        /// </summary>
        bool AcceptChanges();

        /// <summary>
        /// Calls OnRejectingChanges on every attached view model (any can cancel), then undoes
        /// every change. Gives false when canceled.
        /// </summary>
        bool RejectChanges();
    }

    public interface IAtomicOperation : IDisposable
    {
        void Complete();
    }

    /// <summary>
    /// Something that records its changes in the change tracking service it is given.
    /// </summary>
    public interface IMemento
    {
        IChangeTrackingService Memento { set; }
    }

    public enum ChangeTrackingRegistration
    {
        /// <summary>
        /// The view model creates its own change tracking service.
        /// </summary>
        Auto,

        /// <summary>
        /// The view model is part of a tree: it gets the service from its owner through Memento.
        /// </summary>
        Tree
    }
}
