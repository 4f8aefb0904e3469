// Stand-in for the Radical framework: the IDispatcher the bootstrapper registers, over a WindowsBase dispatcher.
using System;
using System.Windows.Threading;
using Topics.Radical.ComponentModel;

namespace Topics.Radical.Windows.Threading
{
    /// <summary>
    /// Runs work on the thread of a WindowsBase dispatcher: at once when already there, otherwise
    /// queued to it without waiting.
    /// </summary>
    public class WpfDispatcher : IDispatcher
    {
        private readonly Dispatcher dispatcher;

        public WpfDispatcher(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public void Dispatch(Action action)
        {
            if (this.dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                this.dispatcher.BeginInvoke(action);
            }
        }
    }
}
