// Stand-in for the Radical framework's design-time data context (Topics.Radical.Design.DesignTimeHost):
// only what the program's design-time hosts call; nothing here runs outside a designer.
using System;
using System.Linq.Expressions;
using Topics.Radical.Windows.Presentation;

namespace Topics.Radical.Design
{
    /// <summary>
    /// A designer data context for views of T that exposes properties of T with sample values.
    /// </summary>
    public abstract class DesignTimeHost<T> : AbstractViewModel
    {
        protected ExposedProperty<TProperty> Expose<TProperty>(Expression<Func<T, TProperty>> property)
        {
            return new ExposedProperty<TProperty>();
        }
    }

    /// <summary>
    /// The sample value of one exposed property.
    /// </summary>
    public class ExposedProperty<TProperty>
    {
        public ExposedProperty<TProperty> AsLocalizableResource()
        {
            return this;
        }

        public ExposedProperty<TProperty> WithStaticValue(TProperty value)
        {
            return this;
        }

        public ExposedProperty<TProperty> WithDynamicValue(Func<object, TProperty> factory)
        {
            return this;
        }
    }
}
