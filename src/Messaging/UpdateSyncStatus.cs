/*
 * Empty message with no data; only its type carries meaning.
 */
using Topics.Radical.Windows.Presentation.ComponentModel;
using Hardcodet.Wpf.TaskbarNotification;
using VELNORA.ComponentModel;

namespace VELNORA.Desktop.Messaging
{
    public class UpdateSyncStatus
    {
        public UpdateSyncStatus()
        {
        }
    }
}
