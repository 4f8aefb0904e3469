/*
 * Requests the troubleshooting dialog; OwnerViewModel identifies the view model whose window will
 * own it.
 */
namespace VELNORA.Desktop.Messaging 
{
    public class ShowTroubleshootingCommand 
    {
        public ShowTroubleshootingCommand()
        {

        }

        public ShowTroubleshootingCommand(object owner)
        {
            this.OwnerViewModel = owner;
        }

        public object OwnerViewModel { get; set; }
    }
}
