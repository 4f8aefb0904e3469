// Stand-in for the Radical framework: the IMessageBroker the bootstrapper registers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Topics.Radical.ComponentModel.Messaging
{
    /// <summary>
    /// Delivers each broadcast message to the subscribers of exactly its type. Synchronous callbacks
    /// run on the broadcasting thread; Queued and Safe ones run through the dispatcher.
    /// </summary>
    public class MessageBroker : IMessageBroker
    {
        private readonly IDispatcher dispatcher;
        private readonly object syncRoot = new object();
        private readonly List<Subscription> subscriptions = new List<Subscription>();

        public MessageBroker(IDispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public void Subscribe<T>(object subscriber, Action<object, T> callback)
        {
            this.Subscribe(subscriber, InvocationModel.Synchronous, callback);
        }

        public void Subscribe<T>(object subscriber, InvocationModel invocationModel, Action<object, T> callback)
        {
            var subscription = new Subscription(subscriber, typeof(T), invocationModel, (s, m) => callback(s, (T)m));
            lock (this.syncRoot)
            {
                this.subscriptions.Add(subscription);
            }
        }

        public void Unsubscribe(object subscriber)
        {
            lock (this.syncRoot)
            {
                foreach (var subscription in this.subscriptions.Where(s => ReferenceEquals(s.Subscriber, subscriber)))
                {
                    subscription.IsActive = false;
                }

                this.subscriptions.RemoveAll(s => !s.IsActive);
            }
        }

        public void Broadcast(object sender, object message)
        {
            Subscription[] targets;
            lock (this.syncRoot)
            {
                targets = this.subscriptions.Where(s => s.MessageType == message.GetType()).ToArray();
            }

            foreach (var subscription in targets)
            {
                var target = subscription;
                if (target.InvocationModel == InvocationModel.Synchronous)
                {
                    target.Invoke(sender, message);
                }
                else
                {
                    this.dispatcher.Dispatch(() => target.Invoke(sender, message));
                }
            }
        }

        private sealed class Subscription
        {
            private readonly Action<object, object> callback;

            public Subscription(object subscriber, Type messageType, InvocationModel invocationModel, Action<object, object> callback)
            {
                this.Subscriber = subscriber;
                this.MessageType = messageType;
                this.InvocationModel = invocationModel;
                this.callback = callback;
                this.IsActive = true;
            }

            public object Subscriber { get; private set; }

            public Type MessageType { get; private set; }

            public InvocationModel InvocationModel { get; private set; }

            /// <summary>
            /// Cleared by Unsubscribe, so a callback already handed to the dispatcher is skipped.
            /// </summary>
            public volatile bool IsActive;

            public void Invoke(object sender, object message)
            {
                if (this.IsActive)
                {
                    this.callback(sender, message);
                }
            }
        }
    }
}
