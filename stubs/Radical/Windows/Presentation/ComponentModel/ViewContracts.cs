// Stand-in for the Radical framework's view resolution contracts (Topics.Radical.Windows.Presentation.ComponentModel). Uses PresentationFramework.
using System;
using System.Windows;

namespace Topics.Radical.Windows.Presentation.ComponentModel
{
    public interface IViewResolver
    {
        /// <summary>
        /// Creates the view and its view model (XView shows XViewModel) and binds them.
        /// </summary>
        T GetView<T>() where T : DependencyObject;

        /// <summary>
        /// As GetView&lt;T&gt;, with the interceptor run on the view model before it is bound.
        /// </summary>
        T GetView<T, TViewModel>(Action<TViewModel> interceptor) where T : DependencyObject;
    }

    public interface IConventionsHandler
    {
        ViewDataContextSearchBehavior DefaultViewDataContextSearchBehavior { get; }

        object GetViewDataContext(DependencyObject view, ViewDataContextSearchBehavior behavior);

        /// <summary>
        /// The window that shows the view model's view, or null.
        /// </summary>
        Window FindHostingWindowOf(object viewModel);

        Action<DependencyObject, ViewReleaseBehavior> ViewReleaseHandler { get; }
    }
}
