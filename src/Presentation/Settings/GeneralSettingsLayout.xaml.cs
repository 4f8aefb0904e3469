/*
 * Code-behind for the general settings layout; the constructor only loads the XAML-defined
 * content.
 */
using System.Windows.Controls;

namespace VELNORA.Desktop.Presentation.Settings
{
    /// <summary>
    /// Interaction logic for GeneralSettingsLayout.xaml
    /// </summary>
    public partial class GeneralSettingsLayout : UserControl
    {
        public GeneralSettingsLayout()
        {
            InitializeComponent();
        }
    }
}
