// Stand-in for the Radical framework's delegate command (Topics.Radical.Windows.Input.DelegateCommand).
using System;
using Topics.Radical.ComponentModel.Windows.Input;

namespace Topics.Radical.Windows.Input
{
    /// <summary>
    /// A command that runs a delegate; it can always execute.
    /// </summary>
    public class DelegateCommand : IDelegateCommand
    {
        private Action<object> execute;

        private DelegateCommand()
        {
        }

        public static DelegateCommand Create()
        {
            return new DelegateCommand();
        }

        public DelegateCommand OnExecute(Action<object> execute)
        {
            this.execute = execute;
            return this;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            this.execute(parameter);
        }
    }
}
