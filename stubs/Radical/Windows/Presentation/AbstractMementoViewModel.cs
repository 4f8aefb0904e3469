// Stand-in for the Radical framework's change-tracked view-model base (Topics.Radical.Windows.Presentation.AbstractMementoViewModel).
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Topics.Radical.ComponentModel.ChangeTracking;
using Topics.Radical.Model;

namespace Topics.Radical.Windows.Presentation
{
    /// <summary>
    /// A view model whose property changes (except [MementoPropertyMetadata(TrackChanges = false)]
    /// ones) are recorded in its change tracking service, and which takes part in that service's
    /// accept and reject.
    /// </summary>
    public abstract class AbstractMementoViewModel : AbstractViewModel, IMemento
    {
        private static readonly ConcurrentDictionary<Tuple<Type, string>, bool> trackedProperties = new ConcurrentDictionary<Tuple<Type, string>, bool>();
        private IChangeTrackingService memento;

        protected AbstractMementoViewModel()
            : this(ChangeTrackingRegistration.Auto)
        {
        }

        protected AbstractMementoViewModel(ChangeTrackingRegistration registration)
        {
            if (registration == ChangeTrackingRegistration.Auto)
            {
                this.memento = new ChangeTrackingService();
                this.Attach(this.memento);
            }
        }

        /// <summary>
        /// Setting another service moves the view model to it and calls OnMementoChanged.
        /// </summary>
        public IChangeTrackingService Memento
        {
            set
            {
                if (ReferenceEquals(value, this.memento))
                {
                    return;
                }

                var oldMemento = this.memento;
                this.Detach(oldMemento);
                this.memento = value;
                this.Attach(value);
                this.OnMementoChanged(value, oldMemento);
            }
        }

        protected virtual void OnMementoChanged(IChangeTrackingService newMemento, IChangeTrackingService oldMemento)
        {
        }

        protected IChangeTrackingService GetTrackingService()
        {
            return this.memento;
        }

        /// <summary>
        /// Called by the service's AcceptChanges before the changes are forgotten; e.Cancel stops it.
        /// </summary>
        protected virtual void OnAcceptingChanges(CancelEventArgs e)
        {
        }

        protected virtual void OnChangesAccepted()
        {
        }

        /// <summary>
        /// Called by the service's RejectChanges before the values go back; e.Cancel stops it.
        /// </summary>
        protected virtual void OnRejectingChanges(CancelEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Detach(this.memento);
                this.memento = null;
            }

            base.Dispose(disposing);
        }

        internal void RaiseAcceptingChanges(CancelEventArgs e)
        {
            this.OnAcceptingChanges(e);
        }

        internal void RaiseChangesAccepted()
        {
            this.OnChangesAccepted();
        }

        internal void RaiseRejectingChanges(CancelEventArgs e)
        {
            this.OnRejectingChanges(e);
        }

        internal override void OnPropertyValueChanged(string propertyName, object oldValue)
        {
            var service = this.memento as ChangeTrackingService;
            if (service != null && IsTracked(this.GetType(), propertyName))
            {
                service.Record(new PropertyValueChange(this, propertyName, oldValue));
            }
        }

        private void Attach(IChangeTrackingService service)
        {
            var tracking = service as ChangeTrackingService;
            if (tracking != null)
            {
                tracking.Attach(this);
            }
        }

        private void Detach(IChangeTrackingService service)
        {
            var tracking = service as ChangeTrackingService;
            if (tracking != null)
            {
                tracking.Detach(this);
            }
        }

        private static bool IsTracked(Type type, string propertyName)
        {
            return trackedProperties.GetOrAdd(Tuple.Create(type, propertyName), key =>
            {
                var property = key.Item1
                    .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(p => p.Name == key.Item2);
                var attribute = property == null ? null : (MementoPropertyMetadataAttribute)Attribute.GetCustomAttribute(property, typeof(MementoPropertyMetadataAttribute), true);
                return attribute == null || attribute.TrackChanges;
            });
        }
    }
}
