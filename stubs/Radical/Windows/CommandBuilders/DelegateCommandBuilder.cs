// Stand-in for the Radical framework's command builder (Topics.Radical.Windows.CommandBuilders). Uses PresentationFramework.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Threading;
using Topics.Radical.ComponentModel.Windows.Input;

namespace Topics.Radical.Windows.CommandBuilders
{
    /// <summary>
    /// What a command bound to a data context method needs: the object, the method and its
    /// optional Can&lt;Method&gt; bool property.
    /// </summary>
    public class CommandData
    {
        internal CommandData(object target, MethodInfo method, PropertyInfo canExecute)
        {
            this.Target = target;
            this.Method = method;
            this.CanExecute = canExecute;
        }

        internal object Target { get; private set; }

        internal MethodInfo Method { get; private set; }

        internal PropertyInfo CanExecute { get; private set; }
    }

    /// <summary>
    /// Turns a property path naming a method into a command that calls that method (public or not)
    /// of the data context, gated by its Can&lt;Method&gt; bool property.
    /// </summary>
    public class DelegateCommandBuilder
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public bool CanCreateCommand(PropertyPath path, DependencyObject target)
        {
            return path != null && !string.IsNullOrEmpty(path.Path) && target != null;
        }

        public bool TryGenerateCommandData(PropertyPath path, object dataContext, out CommandData data)
        {
            var name = path.Path;
            var type = dataContext.GetType();
            var method = type.GetMethods(Members)
                .Where(m => m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1)
                .OrderBy(m => m.GetParameters().Length)
                .FirstOrDefault();
            var canExecute = type.GetProperties(Members).FirstOrDefault(p => p.Name == "Can" + name && p.PropertyType == typeof(bool));

            data = method == null ? null : new CommandData(dataContext, method, canExecute);
            return data != null;
        }

        public IDelegateCommand CreateCommand(CommandData data)
        {
            return new MethodCommand(data);
        }

        /// <summary>
        /// Re-queries CanExecute, on the thread that built it, whenever the target raises
        /// PropertyChanged (listened to weakly, so the command does not keep itself alive).
        /// </summary>
        private sealed class MethodCommand : IDelegateCommand
        {
            private readonly CommandData data;
            private readonly Dispatcher dispatcher;
            private readonly EventHandler<PropertyChangedEventArgs> onTargetChanged;

            public MethodCommand(CommandData data)
            {
                this.data = data;
                this.dispatcher = Dispatcher.CurrentDispatcher;
                this.onTargetChanged = (s, e) => this.RaiseCanExecuteChanged();

                var notifying = data.Target as INotifyPropertyChanged;
                if (notifying != null)
                {
                    PropertyChangedEventManager.AddHandler(notifying, this.onTargetChanged, string.Empty);
                }
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                return this.data.CanExecute == null || (bool)this.data.CanExecute.GetValue(this.data.Target, null);
            }

            public void Execute(object parameter)
            {
                var arguments = this.data.Method.GetParameters().Length == 1 ? new[] { parameter } : new object[0];
                try
                {
                    this.data.Method.Invoke(this.data.Target, arguments);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }

            private void RaiseCanExecuteChanged()
            {
                if (!this.dispatcher.CheckAccess())
                {
                    this.dispatcher.BeginInvoke(new Action(this.RaiseCanExecuteChanged));
                    return;
                }

                var handler = this.CanExecuteChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }
}
