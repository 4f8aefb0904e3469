namespace VELNORA.Desktop.Presentation.TemplateSelectors {
    using Castle.Core;
    using Castle.Windsor;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Windows;
    using System.Windows.Controls;
    using Topics.Radical.Windows.Presentation.ComponentModel;

    /// <summary>
    /// Represents a <see cref="DataTemplateSelector"/> which selects templates based on a convention.
    /// </summary>
    public class ConventionTemplateSelector : DataTemplateSelector {
        /// <summary>
        /// Keyed by the item's type, as the convention chooses the template by type, so all items
        /// of one type share one template.
        /// </summary>
        private Dictionary<Type, DataTemplate> templatesCache = new Dictionary<Type, DataTemplate>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ConventionTemplateSelector"/> class.
        /// </summary>
        public ConventionTemplateSelector()
            : base() {
            this.CacheTemplates = true;
            // Default convention. Set any other handler before the first SelectTemplate call,
            // because cached templates keep the type the old handler chose.
            this.ConventionHandler = new LayoutTemplateConventionHandler();
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance should cache the created templates.
        /// </summary>
        /// <value>The need to cache templates.</value>
        public Boolean CacheTemplates { get; set; }

        /// <summary>
        /// Gets or sets a value which represents the convention handler to be used.
        /// </summary>
        /// <value>The convention handler to be used.</value>
        public AbstractTemplateConventionHandler ConventionHandler { get; set; }

        /// <summary>
        /// When overridden in a derived class, returns a <see cref="T:System.Windows.DataTemplate"/> based on custom logic.
        /// </summary>
        /// <param name="item">The data object for which to select the template.</param>
        /// <param name="container">The data-bound object.</param>
        /// <returns>
        /// Returns a <see cref="T:System.Windows.DataTemplate"/> or null. The default value is null.
        /// </returns>
        public override DataTemplate SelectTemplate(Object item, DependencyObject container) {
            if (item != null) {
                DataTemplate result;
                // With CacheTemplates off, a fresh template and factory are built on every call.
                if (!templatesCache.TryGetValue(item.GetType(), out result)) {

                    var templateType = this.ConventionHandler.GetTemplateTypeFor(item);

                    var contentTemplate = new FrameworkElementFactory() {
                        Type = templateType
                    };

                    //set up a callback to support the IViewAware feature
                    RoutedEventHandler onTemplateLoaded = null;
                    // Runs for each view built from this template and hands the view to its view
                    // model. A DataContext that is not an IViewModel is left untouched.
                    onTemplateLoaded = delegate(Object s, RoutedEventArgs e) {
                        var source = s as FrameworkElement;
                        if (source != null) {
                            if (source.DataContext is IViewModel) {
                                ((IViewModel)source.DataContext).View = source;
                            }
                        }
                    };
                    contentTemplate.AddHandler(FrameworkElement.LoadedEvent, onTemplateLoaded);

                    result = new DataTemplate() {
                        VisualTree = contentTemplate
                    };

                    if (this.CacheTemplates) {
                        this.templatesCache.Add(item.GetType(), result);
                    }
                }

                return result;
            }
            else {
                // A null item falls back to the base selector, which returns null.
                return base.SelectTemplate(item, container);
            }
        }
    }
}
