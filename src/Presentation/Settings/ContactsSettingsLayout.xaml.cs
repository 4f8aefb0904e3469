/*
 * Code-behind for the contacts settings layout control; it only loads the control's markup.
 */
using System.Windows.Controls;



namespace VELNORA.Desktop.Presentation.Settings
{
    public partial class ContactsSettingsLayout : UserControl {

        public ContactsSettingsLayout() {
            InitializeComponent();
        }
    }
}
