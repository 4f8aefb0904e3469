// Stand-in for the Radical framework's message broker contract (Topics.Radical.ComponentModel.Messaging).
using System;

namespace Topics.Radical.ComponentModel.Messaging
{
    /// <summary>
    /// How a subscriber's callback is run: on the broadcasting thread, or through the dispatcher.
    /// </summary>
    public enum InvocationModel
    {
        Synchronous,
        Queued,
        Safe
    }

    /// <summary>
    /// Carries messages from the senders to every subscriber of the message's type.
    /// </summary>
    public interface IMessageBroker
    {
        void Subscribe<T>(object subscriber, Action<object, T> callback);
        void Subscribe<T>(object subscriber, InvocationModel invocationModel, Action<object, T> callback);
        void Unsubscribe(object subscriber);
        void Broadcast(object sender, object message);
    }
}
