// Stand-in for the Radical framework's view-model property metadata (Topics.Radical.Model).
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;

namespace Topics.Radical.Model
{
    internal interface IPropertyMetadata
    {
        string[] GetCascadeChangeNotifications();
    }

    /// <summary>
    /// Default value, dependent properties and change callbacks of one view-model property.
    /// </summary>
    public class PropertyMetadata<T> : IPropertyMetadata
    {
        private readonly object syncRoot = new object();
        private readonly List<string> cascades = new List<string>();
        private readonly List<Action<PropertyValueChangedArgs<T>>> callbacks = new List<Action<PropertyValueChangedArgs<T>>>();
        private Lazy<T> defaultValue = new Lazy<T>(() => default(T));

        internal PropertyMetadata(string propertyName)
        {
            this.PropertyName = propertyName;
        }

        internal string PropertyName { get; private set; }

        /// <summary>
        /// The value read while none has been set: the interceptor's answer when there is one,
        /// otherwise the initial value (a lazy one is computed once, on first read).
        /// </summary>
        public T DefaultValue
        {
            get
            {
                var interceptor = this.DefaultValueInterceptor;
                return interceptor != null ? interceptor() : this.defaultValue.Value;
            }
        }

        /// <summary>
        /// When set, asked for the value on every read until a value is set.
        /// </summary>
        public Func<T> DefaultValueInterceptor { get; set; }

        public PropertyMetadata<T> WithDefaultValue(Func<T> lazyDefault)
        {
            // Computed outside any lock; when two threads race, the first value stored is kept.
            this.defaultValue = new Lazy<T>(lazyDefault, LazyThreadSafetyMode.PublicationOnly);
            return this;
        }

        public PropertyMetadata<T> AddCascadeChangeNotifications<TProperty>(Expression<Func<TProperty>> property)
        {
            return this.AddCascadeChangeNotifications(PropertyNames.Of(property));
        }

        /// <summary>
        /// A change of this property also raises PropertyChanged for the named one.
        /// </summary>
        public PropertyMetadata<T> AddCascadeChangeNotifications(string propertyName)
        {
            lock (this.syncRoot)
            {
                if (!this.cascades.Contains(propertyName))
                {
                    this.cascades.Add(propertyName);
                }
            }

            return this;
        }

        /// <summary>
        /// The callback runs after each set that changes the value.
        /// </summary>
        public PropertyMetadata<T> OnChanged(Action<PropertyValueChangedArgs<T>> callback)
        {
            lock (this.syncRoot)
            {
                this.callbacks.Add(callback);
            }

            return this;
        }

        internal void NotifyChanged(T oldValue, T newValue)
        {
            Action<PropertyValueChangedArgs<T>>[] targets;
            lock (this.syncRoot)
            {
                targets = this.callbacks.ToArray();
            }

            var args = new PropertyValueChangedArgs<T>(oldValue, newValue);
            foreach (var callback in targets)
            {
                callback(args);
            }
        }

        string[] IPropertyMetadata.GetCascadeChangeNotifications()
        {
            lock (this.syncRoot)
            {
                return this.cascades.ToArray();
            }
        }
    }

    public class PropertyValueChangedArgs<T> : EventArgs
    {
        public PropertyValueChangedArgs(T oldValue, T newValue)
        {
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }

        public T OldValue { get; private set; }

        public T NewValue { get; private set; }
    }

    /// <summary>
    /// TrackChanges = false keeps a property's changes out of the change tracking service.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class MementoPropertyMetadataAttribute : Attribute
    {
        public MementoPropertyMetadataAttribute()
        {
            this.TrackChanges = true;
        }

        public bool TrackChanges { get; set; }
    }
}
