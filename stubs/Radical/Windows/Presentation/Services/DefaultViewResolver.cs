// Stand-in for the Radical framework: the IViewResolver the bootstrapper registers. Uses PresentationFramework.
using System;
using System.Windows;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
using Topics.Radical.Windows.Presentation.Messaging;

namespace Topics.Radical.Windows.Presentation.Services
{
    /// <summary>
    /// Builds views and their view models through the container (registering them transient when
    /// missing) and binds them: XView shows XViewModel (same namespace and assembly).
    /// </summary>
    public class DefaultViewResolver : IViewResolver
    {
        private readonly IWindsorContainer container;
        private readonly IMessageBroker broker;
        private readonly IConventionsHandler conventions;

        public DefaultViewResolver(IWindsorContainer container, IMessageBroker broker, IConventionsHandler conventions)
        {
            this.container = container;
            this.broker = broker;
            this.conventions = conventions;
        }

        public T GetView<T>() where T : DependencyObject
        {
            return this.GetView<T, object>(null);
        }

        public T GetView<T, TViewModel>(Action<TViewModel> interceptor) where T : DependencyObject
        {
            var view = (T)this.Resolve(typeof(T));
            var viewModel = this.Resolve(typeof(T).Assembly.GetType(typeof(T).FullName + "Model", true));
            if (interceptor != null)
            {
                interceptor((TViewModel)viewModel);
            }

            this.Bind(view, viewModel);
            return view;
        }

        private object Resolve(Type type)
        {
            if (!this.container.Kernel.HasComponent(type))
            {
                this.container.Register(Component.For(type).LifestyleTransient());
            }

            return this.container.Resolve(type);
        }

        private void Bind(DependencyObject view, object viewModel)
        {
            view.SetValue(FrameworkElement.DataContextProperty, viewModel);

            var aware = viewModel as IViewModel;
            if (aware != null)
            {
                aware.View = view;
            }

            var element = view as FrameworkElement;
            var loaded = viewModel as IExpectViewLoadedCallback;
            if (element != null && loaded != null)
            {
                element.Loaded += (s, e) => loaded.OnViewLoaded();
            }

            var window = view as Window;
            if (window != null)
            {
                EventHandler onRendered = null;
                onRendered = (s, e) =>
                {
                    window.ContentRendered -= onRendered;
                    this.OnShown(viewModel);
                };
                window.ContentRendered += onRendered;

                var closing = viewModel as IExpectViewClosingCallback;
                if (closing != null)
                {
                    window.Closing += (s, e) => closing.OnViewClosing(e);
                }

                window.Closed += (s, e) => this.OnClosed(window, viewModel);

                this.broker.Subscribe<CloseViewRequest>(window, InvocationModel.Safe, (s, m) =>
                {
                    if (ReferenceEquals(m.ViewOwner, viewModel))
                    {
                        Close(window, m.DialogResult);
                    }
                });
            }
        }

        private void OnShown(object viewModel)
        {
            var shown = viewModel as IExpectViewShownCallback;
            if (shown != null)
            {
                shown.OnViewShown();
            }

            if (viewModel.GetType().IsDefined(typeof(NotifyShownAttribute), true))
            {
                this.broker.Broadcast(this, new ViewModelShown(viewModel));
            }
        }

        private void OnClosed(DependencyObject view, object viewModel)
        {
            var closed = viewModel as IExpectViewClosedCallback;
            if (closed != null)
            {
                closed.OnViewClosed();
            }

            this.broker.Unsubscribe(view);
            this.conventions.ViewReleaseHandler(view, ViewReleaseBehavior.Default);
        }

        private static void Close(Window window, bool? dialogResult)
        {
            if (dialogResult.HasValue)
            {
                try
                {
                    // Closes a window shown with ShowDialog; any other window refuses it.
                    window.DialogResult = dialogResult;
                    return;
                }
                catch (InvalidOperationException)
                {
                }
            }

            window.Close();
        }
    }
}
