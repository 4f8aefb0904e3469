// Stand-in for the Radical framework: the IConventionsHandler the bootstrapper registers. Uses PresentationFramework.
using System;
using System.Windows;
using Castle.Windsor;
using Topics.Radical.Windows.Presentation.ComponentModel;

namespace Topics.Radical.Windows.Presentation.Services
{
    public class DefaultConventionsHandler : IConventionsHandler
    {
        private readonly IWindsorContainer container;

        public DefaultConventionsHandler(IWindsorContainer container)
        {
            this.container = container;
        }

        public ViewDataContextSearchBehavior DefaultViewDataContextSearchBehavior
        {
            get { return ViewDataContextSearchBehavior.Normal; }
        }

        /// <summary>
        /// Unless the view class is [ViewManualRelease] and the behavior is Default: unbinds the view
        /// model and releases it and the view through the container (which disposes what it built).
        /// </summary>
        public Action<DependencyObject, ViewReleaseBehavior> ViewReleaseHandler
        {
            get { return this.ReleaseView; }
        }

        public object GetViewDataContext(DependencyObject view, ViewDataContextSearchBehavior behavior)
        {
            return view.GetValue(FrameworkElement.DataContextProperty);
        }

        /// <summary>
        /// The window of the view model's view.
        /// </summary>
        public Window FindHostingWindowOf(object viewModel)
        {
            var aware = viewModel as IViewModel;
            var view = aware == null ? null : aware.View;
            return view == null ? null : view as Window ?? Window.GetWindow(view);
        }

        private void ReleaseView(DependencyObject view, ViewReleaseBehavior behavior)
        {
            if (behavior != ViewReleaseBehavior.Force && view.GetType().IsDefined(typeof(ViewManualReleaseAttribute), true))
            {
                return;
            }

            var viewModel = this.GetViewDataContext(view, this.DefaultViewDataContextSearchBehavior);
            view.ClearValue(FrameworkElement.DataContextProperty);

            var aware = viewModel as IViewModel;
            if (aware != null)
            {
                aware.View = null;
            }

            if (viewModel != null)
            {
                this.container.Release(viewModel);
            }

            this.container.Release(view);
        }
    }
}
