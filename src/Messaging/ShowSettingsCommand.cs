namespace VELNORA.Desktop.Messaging
{
    /// <summary>
    /// Asks to show the settings window.
    /// </summary>
    public class ShowSettingsCommand
    {

    }
}
