// Stand-in for the Radical framework's view-model base (Topics.Radical.Windows.Presentation.AbstractViewModel).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using Topics.Radical.Model;
using Topics.Radical.Windows.Presentation.ComponentModel;
using Topics.Radical.Windows.Presentation.Services.Validation;

namespace Topics.Radical.Windows.Presentation
{
    /// <summary>
    /// Keeps property values by name, raises PropertyChanged (with cascades) and change callbacks,
    /// and reports validation errors through IDataErrorInfo.
    /// </summary>
    public abstract class AbstractViewModel : INotifyPropertyChanged, IDataErrorInfo, IViewModel, IDisposable
    {
        private readonly object syncRoot = new object();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, IPropertyMetadata> metadata = new Dictionary<string, IPropertyMetadata>();
        private IValidationService validationService;
        private volatile bool isValidationTriggered;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler Validated;

        DependencyObject IViewModel.View { get; set; }

        protected T GetPropertyValue<T>(Expression<Func<T>> property)
        {
            var name = PropertyNames.Of(property);
            IPropertyMetadata found;
            lock (this.syncRoot)
            {
                object value;
                if (this.values.TryGetValue(name, out value))
                {
                    return (T)value;
                }

                this.metadata.TryGetValue(name, out found);
            }

            return found == null ? default(T) : ((PropertyMetadata<T>)found).DefaultValue;
        }

        /// <summary>
        /// Stores the value when it differs from the current one, then raises PropertyChanged for it
        /// and its cascades, and runs its OnChanged callbacks.
        /// </summary>
        protected void SetPropertyValue<T>(Expression<Func<T>> property, T value)
        {
            var name = PropertyNames.Of(property);
            var oldValue = this.GetPropertyValue(property);
            if (EqualityComparer<T>.Default.Equals(oldValue, value))
            {
                return;
            }

            lock (this.syncRoot)
            {
                this.values[name] = value;
            }

            this.OnPropertyValueChanged(name, oldValue);
            this.Revalidate();
            this.NotifyWithCascades(name);
            this.GetPropertyMetadata(property).NotifyChanged(oldValue, value);
        }

        /// <summary>
        /// Sets the value read until the property is set: it is also the metadata's DefaultValue.
        /// </summary>
        protected PropertyMetadata<T> SetInitialPropertyValue<T>(Expression<Func<T>> property, T value)
        {
            return this.SetInitialPropertyValue(property, () => value);
        }

        /// <summary>
        /// As the plain overload, with the initial value computed on first read. The optional
        /// parameter, never passed, only makes SetInitialPropertyValue(p, null) take the plain one.
        /// </summary>
        protected PropertyMetadata<T> SetInitialPropertyValue<T>(Expression<Func<T>> property, Func<T> lazyValue, bool lazy = true)
        {
            var result = this.GetPropertyMetadata(property);
            result.WithDefaultValue(lazyValue);
            lock (this.syncRoot)
            {
                this.values.Remove(result.PropertyName);
            }

            return result;
        }

        protected PropertyMetadata<T> GetPropertyMetadata<T>(Expression<Func<T>> property)
        {
            var name = PropertyNames.Of(property);
            lock (this.syncRoot)
            {
                IPropertyMetadata found;
                if (!this.metadata.TryGetValue(name, out found))
                {
                    found = new PropertyMetadata<T>(name);
                    this.metadata.Add(name, found);
                }

                return (PropertyMetadata<T>)found;
            }
        }

        /// <summary>
        /// Raises PropertyChanged for the property and its cascades.
        /// </summary>
        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            this.NotifyWithCascades(PropertyNames.Of(property));
        }

        protected virtual IValidationService GetValidationService()
        {
            return new NullValidationService();
        }

        protected IValidationService ValidationService
        {
            get
            {
                if (this.validationService == null)
                {
                    this.validationService = this.GetValidationService();
                }

                return this.validationService;
            }
        }

        public bool Validate()
        {
            return this.Validate(ValidationBehavior.Default);
        }

        public bool Validate(ValidationBehavior behavior)
        {
            var isValid = this.ValidationService.Validate();
            var handler = this.Validated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }

            return isValid;
        }

        /// <summary>
        /// Validates and makes the bindings show the errors; from now on every set re-validates.
        /// </summary>
        public void TriggerValidation()
        {
            var before = this.ValidationService.InvalidProperties.ToArray();
            this.isValidationTriggered = true;
            this.ValidationService.Validate();

            foreach (var name in before.Union(this.ValidationService.InvalidProperties))
            {
                this.Notify(name);
            }
        }

        /// <summary>
        /// All the errors, once TriggerValidation has been called.
        /// </summary>
        public string Error
        {
            get
            {
                if (!this.isValidationTriggered)
                {
                    return string.Empty;
                }

                var service = this.ValidationService;
                return string.Join(Environment.NewLine, service.InvalidProperties.SelectMany(p => service.GetPropertyErrors(p)));
            }
        }

        /// <summary>
        /// The property's errors, once TriggerValidation has been called.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (!this.isValidationTriggered)
                {
                    return string.Empty;
                }

                return string.Join(Environment.NewLine, this.ValidationService.GetPropertyErrors(columnName));
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Called after a set changed a value (the memento records it).
        /// </summary>
        internal virtual void OnPropertyValueChanged(string propertyName, object oldValue)
        {
        }

        /// <summary>
        /// Puts back a value without recording it or running the OnChanged callbacks (undo).
        /// </summary>
        internal void RestorePropertyValue(string propertyName, object value)
        {
            lock (this.syncRoot)
            {
                this.values[propertyName] = value;
            }

            this.Revalidate();
            this.NotifyWithCascades(propertyName);
        }

        private void Revalidate()
        {
            if (this.isValidationTriggered)
            {
                this.ValidationService.Validate();
            }
        }

        private void NotifyWithCascades(string propertyName)
        {
            this.Notify(propertyName);

            IPropertyMetadata found;
            lock (this.syncRoot)
            {
                this.metadata.TryGetValue(propertyName, out found);
            }

            if (found != null)
            {
                foreach (var cascade in found.GetCascadeChangeNotifications())
                {
                    this.Notify(cascade);
                }
            }
        }

        private void Notify(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
