/*
 * Carries the text of an error to show in a message box.
 */
namespace VELNORA.Desktop.Messaging
{
    public class ShowErrorMessage
    {
        public ShowErrorMessage(string messageText)
        {
            MessageText = messageText;
        }

        public string MessageText { get; private set; }
    }
}
