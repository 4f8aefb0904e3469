// Stand-in for the Radical framework's message handlers (Topics.Radical.Messaging).
using System;

namespace Topics.Radical.Messaging
{
    /// <summary>
    /// A handler the bootstrapper subscribes to the broker for its message type.
    /// </summary>
    public interface IHandleMessage
    {
        Type MessageType { get; }

        void Handle(object sender, object message);
    }

    /// <summary>
    /// Marks a handler that must run on the user interface thread (InvocationModel.Safe).
    /// </summary>
    public interface INeedSafeSubscription
    {
    }

    public abstract class AbstractMessageHandler<T> : IHandleMessage
    {
        public Type MessageType
        {
            get { return typeof(T); }
        }

        void IHandleMessage.Handle(object sender, object message)
        {
            this.Handle(sender, (T)message);
        }

        public abstract void Handle(object sender, T message);
    }
}
