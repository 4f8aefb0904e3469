namespace VELNORA.ComponentModel
{
    /// <summary>
    /// The push channel of the service. The program only injects it (the folder settings and the
    /// cancel dialog); nothing is pushed by the service stand-in, so it holds no members.
    /// </summary>
    public class PushNotificationService : IPushNotificationService
    {
    }
}
