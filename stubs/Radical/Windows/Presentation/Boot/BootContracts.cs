// Stand-in for the Radical framework's boot contracts (Topics.Radical.Windows.Presentation.Boot).
namespace Topics.Radical.Windows.Presentation.Boot
{
    public enum ApplicationShutdownReason
    {
        UserRequest
    }

    /// <summary>
    /// Called by WindsorBootstrapper.Boot once the message handlers are subscribed.
    /// </summary>
    public interface IExpectBootCallback
    {
        void OnBootCompleted();
    }

    /// <summary>
    /// Called by WindsorBootstrapper.Shutdown.
    /// </summary>
    public interface IExpectShutdownCallback
    {
        void OnShutdown(ApplicationShutdownReason reason);
    }
}
