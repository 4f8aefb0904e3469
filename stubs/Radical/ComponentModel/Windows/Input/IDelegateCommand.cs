// Stand-in for the Radical framework's command contract (Topics.Radical.ComponentModel.Windows.Input).
using System.Windows.Input;

namespace Topics.Radical.ComponentModel.Windows.Input
{
    public interface IDelegateCommand : ICommand
    {
    }
}
