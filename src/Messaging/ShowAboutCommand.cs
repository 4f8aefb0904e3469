namespace VELNORA.Desktop.Messaging
{
    /// <summary>
    /// Asks to show the about window.
    /// </summary>
    public class ShowAboutCommand
    {

    }
}
