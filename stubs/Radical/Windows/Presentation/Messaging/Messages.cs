// Stand-in for the Radical framework's presentation messages (Topics.Radical.Windows.Presentation.Messaging).
using Topics.Radical.Windows.Presentation.Boot;

namespace Topics.Radical.Windows.Presentation.Messaging
{
    /// <summary>
    /// Asks the view resolver to close the view of ViewOwner, setting DialogResult when given.
    /// </summary>
    public class CloseViewRequest
    {
        public CloseViewRequest(object viewOwner)
        {
            this.ViewOwner = viewOwner;
        }

        public object ViewOwner { get; private set; }

        public bool? DialogResult { get; set; }
    }

    public class ViewModelShown
    {
        public ViewModelShown(object viewModel)
        {
            this.ViewModel = viewModel;
        }

        public object ViewModel { get; private set; }
    }

    public class ApplicationShutdownRequest
    {
    }

    public class ApplicationShutdownCanceled
    {
    }

    /// <summary>
    /// Nothing reads the reason, so it is not kept.
    /// </summary>
    public class ApplicationShutdown
    {
        public ApplicationShutdown(ApplicationShutdownReason reason)
        {
        }
    }
}
