// Stand-in for the Radical framework's conventions handler (Topics.Radical.Windows.Presentation.Services). Uses PresentationFramework.
using System;
using System.Linq;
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
            this.ViewReleaseHandler = this.ReleaseView;
        }

        public ViewDataContextSearchBehavior DefaultViewDataContextSearchBehavior
        {
            get { return ViewDataContextSearchBehavior.Normal; }
        }

        /// <summary>
        /// Unless the view class is [ViewManualRelease] and the behavior is Default: unbinds the view
        /// model and releases it and the view through the container (which disposes what it built).
        /// </summary>
        public Action<DependencyObject, ViewReleaseBehavior> ViewReleaseHandler { get; private set; }

        public object GetViewDataContext(DependencyObject view, ViewDataContextSearchBehavior behavior)
        {
            return view.GetValue(FrameworkElement.DataContextProperty);
        }

        /// <summary>
        /// The window of the view model's view; else an open window bound to the view model.
        /// </summary>
        public Window FindHostingWindowOf(object viewModel)
        {
            var aware = viewModel as IViewModel;
            var view = aware == null ? null : aware.View;
            if (view != null)
            {
                var window = view as Window ?? Window.GetWindow(view);
                if (window != null)
                {
                    return window;
                }
            }

            var application = Application.Current;
            if (application == null || viewModel == null)
            {
                return null;
            }

            return application.Windows.OfType<Window>().FirstOrDefault(w => ReferenceEquals(w.DataContext, viewModel));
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
