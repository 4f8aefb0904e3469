// Stand-in for the Radical framework's design-time data context (Topics.Radical.Design.DesignTimeHost).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using Topics.Radical.Windows.Presentation;

namespace Topics.Radical.Design
{
    /// <summary>
    /// A designer data context for views of T: it shows its own properties plus the exposed
    /// properties of T with sample values.
    /// </summary>
    public abstract class DesignTimeHost<T> : AbstractViewModel, ICustomTypeDescriptor
    {
        private readonly List<PropertyDescriptor> exposed = new List<PropertyDescriptor>();

        protected ExposedProperty<TProperty> Expose<TProperty>(Expression<Func<T, TProperty>> property)
        {
            var result = new ExposedProperty<TProperty>(this);
            this.exposed.Add(new ExposedPropertyDescriptor<TProperty>(PropertyNames.Of(property), result));
            return result;
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            return ((ICustomTypeDescriptor)this).GetProperties(null);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            var own = TypeDescriptor.GetProperties(this, attributes, true).Cast<PropertyDescriptor>();
            return new PropertyDescriptorCollection(own.Concat(this.exposed).ToArray());
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes() { return TypeDescriptor.GetAttributes(this, true); }

        string ICustomTypeDescriptor.GetClassName() { return TypeDescriptor.GetClassName(this, true); }

        string ICustomTypeDescriptor.GetComponentName() { return TypeDescriptor.GetComponentName(this, true); }

        TypeConverter ICustomTypeDescriptor.GetConverter() { return TypeDescriptor.GetConverter(this, true); }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() { return TypeDescriptor.GetDefaultEvent(this, true); }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() { return TypeDescriptor.GetDefaultProperty(this, true); }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType) { return TypeDescriptor.GetEditor(this, editorBaseType, true); }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents() { return TypeDescriptor.GetEvents(this, true); }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) { return TypeDescriptor.GetEvents(this, attributes, true); }

        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) { return this; }

        private sealed class ExposedPropertyDescriptor<TProperty> : PropertyDescriptor
        {
            private readonly ExposedProperty<TProperty> property;

            public ExposedPropertyDescriptor(string name, ExposedProperty<TProperty> property)
                : base(name, null)
            {
                this.property = property;
            }

            public override Type ComponentType { get { return typeof(DesignTimeHost<T>); } }

            public override bool IsReadOnly { get { return true; } }

            public override Type PropertyType { get { return typeof(TProperty); } }

            public override object GetValue(object component) { return this.property.GetValue(); }

            public override void SetValue(object component, object value) { }

            public override bool CanResetValue(object component) { return false; }

            public override void ResetValue(object component) { }

            public override bool ShouldSerializeValue(object component) { return false; }
        }
    }

    /// <summary>
    /// The sample value of one exposed property.
    /// </summary>
    public class ExposedProperty<TProperty>
    {
        private readonly object host;
        private Func<TProperty> value = () => default(TProperty);

        internal ExposedProperty(object host)
        {
            this.host = host;
        }

        /// <summary>
        /// Marks the value as a localization resource; the designer shows it as given.
        /// </summary>
        public ExposedProperty<TProperty> AsLocalizableResource()
        {
            return this;
        }

        public ExposedProperty<TProperty> WithStaticValue(TProperty value)
        {
            this.value = () => value;
            return this;
        }

        /// <summary>
        /// The factory gets the design-time host and is asked on every read.
        /// </summary>
        public ExposedProperty<TProperty> WithDynamicValue(Func<object, TProperty> factory)
        {
            this.value = () => factory(this.host);
            return this;
        }

        internal TProperty GetValue()
        {
            return this.value();
        }
    }
}
