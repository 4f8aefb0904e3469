// Stand-in for the Radical framework: the bootstrapper on Castle Windsor that the program starts with.
using System.Reflection;
using System.Windows.Threading;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Topics.Radical.ComponentModel;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
using Topics.Radical.Windows.Presentation.Services;
using Topics.Radical.Windows.Threading;

namespace Topics.Radical.Windows.Presentation.Boot
{
    /// <summary>
    /// Registers the framework's services in the container, subscribes the message handlers and
    /// runs the boot and shutdown callbacks. The program registers its own types.
    /// </summary>
    public class WindsorBootstrapper
    {
        private static readonly MethodInfo subscribeHandler = typeof(WindsorBootstrapper).GetMethod("SubscribeHandler", BindingFlags.Static | BindingFlags.NonPublic);
        private readonly IWindsorContainer container;

        /// <summary>
        /// Registers, as singletons, IDispatcher (over the current thread's dispatcher, unless the
        /// container has one already), IMessageBroker, IConventionsHandler and IViewResolver. The
        /// view services are built on first resolve.
        /// </summary>
        public WindsorBootstrapper(IWindsorContainer container)
        {
            this.container = container;

            if (!container.Kernel.HasComponent(typeof(IDispatcher)))
            {
                container.Register(Component.For<IDispatcher>().Instance(new WpfDispatcher(Dispatcher.CurrentDispatcher)));
            }

            // The view services are built by factory methods, so that no PresentationFramework
            // type is loaded before one of them is resolved.
            container.Register(
                Component.For<IMessageBroker>().ImplementedBy<MessageBroker>(),
                Component.For<IConventionsHandler>().UsingFactoryMethod<IConventionsHandler>(k => new DefaultConventionsHandler(container)),
                Component.For<IViewResolver>().UsingFactoryMethod<IViewResolver>(k => new DefaultViewResolver(container, k.Resolve<IMessageBroker>(), k.Resolve<IConventionsHandler>())));
        }

        /// <summary>
        /// Subscribes every registered IHandleMessage to the broker (Safe when it implements
        /// INeedSafeSubscription, else Synchronous), then calls every IExpectBootCallback.
        /// </summary>
        public void Boot()
        {
            var broker = this.container.Resolve<IMessageBroker>();
            foreach (var handler in this.container.ResolveAll<IHandleMessage>())
            {
                var invocationModel = handler is INeedSafeSubscription ? InvocationModel.Safe : InvocationModel.Synchronous;
                subscribeHandler.MakeGenericMethod(handler.MessageType).Invoke(null, new object[] { broker, handler, invocationModel });
            }

            foreach (var callback in this.container.ResolveAll<IExpectBootCallback>())
            {
                callback.OnBootCompleted();
            }
        }

        public void Shutdown(ApplicationShutdownReason reason)
        {
            foreach (var callback in this.container.ResolveAll<IExpectShutdownCallback>())
            {
                callback.OnShutdown(reason);
            }
        }

        private static void SubscribeHandler<T>(IMessageBroker broker, IHandleMessage handler, InvocationModel invocationModel)
        {
            broker.Subscribe<T>(handler, invocationModel, (s, m) => handler.Handle(s, m));
        }
    }
}
