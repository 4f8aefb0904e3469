// Stand-in for the Radical framework's command binding markup extension (Topics.Radical.Windows.Markup). Uses PresentationFramework.
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using Topics.Radical.Windows.CommandBuilders;

namespace Topics.Radical.Windows.Markup
{
    /// <summary>
    /// Command="{radical:AutoCommandBinding Path=MoveNext}" calls the DataContext's MoveNext
    /// (with the CommandParameter when it takes one argument); CanMoveNext, when there is one,
    /// gates it. The command follows DataContext changes of the element.
    /// </summary>
    [MarkupExtensionReturnType(typeof(ICommand))]
    public class AutoCommandBinding : MarkupExtension
    {
        public string Path { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var provider = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            var target = provider == null ? null : provider.TargetObject as DependencyObject;
            if (target == null)
            {
                // Inside a template: the extension is asked again for each element built.
                return this;
            }

            return new DataContextCommand(target, new PropertyPath(this.Path));
        }

        private sealed class DataContextCommand : ICommand
        {
            private readonly DependencyObject target;
            private readonly PropertyPath path;
            private ICommand inner;

            public DataContextCommand(DependencyObject target, PropertyPath path)
            {
                this.target = target;
                this.path = path;

                var element = target as FrameworkElement;
                var contentElement = target as FrameworkContentElement;
                if (element != null)
                {
                    element.DataContextChanged += (s, e) => this.Rebuild();
                }
                else if (contentElement != null)
                {
                    contentElement.DataContextChanged += (s, e) => this.Rebuild();
                }

                this.Rebuild();
            }

            public event EventHandler CanExecuteChanged;

            public bool CanExecute(object parameter)
            {
                return this.inner != null && this.inner.CanExecute(parameter);
            }

            public void Execute(object parameter)
            {
                if (this.inner != null)
                {
                    this.inner.Execute(parameter);
                }
            }

            private void Rebuild()
            {
                if (this.inner != null)
                {
                    this.inner.CanExecuteChanged -= this.OnInnerCanExecuteChanged;
                    this.inner = null;
                }

                var builder = new DelegateCommandBuilder();
                var dataContext = this.target.GetValue(FrameworkElement.DataContextProperty);
                CommandData data;
                if (dataContext != null && builder.CanCreateCommand(this.path, this.target) && builder.TryGenerateCommandData(this.path, dataContext, out data))
                {
                    this.inner = builder.CreateCommand(data);
                    this.inner.CanExecuteChanged += this.OnInnerCanExecuteChanged;
                }

                this.OnInnerCanExecuteChanged(this, EventArgs.Empty);
            }

            private void OnInnerCanExecuteChanged(object sender, EventArgs e)
            {
                var handler = this.CanExecuteChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }
}
