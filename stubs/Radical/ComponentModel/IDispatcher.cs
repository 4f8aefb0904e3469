// Stand-in for the Radical framework's dispatcher contract (Topics.Radical.ComponentModel).
using System;

namespace Topics.Radical.ComponentModel
{
    /// <summary>
    /// Runs work on the thread that owns the user interface.
    /// </summary>
    public interface IDispatcher
    {
        void Dispatch(Action action);
    }
}
