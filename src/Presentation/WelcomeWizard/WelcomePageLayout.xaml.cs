/*
 * A WPF user control for the welcome page; its code only loads the controls declared in its
 * markup.
 */
using System.Windows.Controls;

namespace VELNORA.Desktop.Presentation.WelcomeWizard
{
    /// <summary>
    /// Interaction logic for WelcomePageLayout.xaml
    /// </summary>
    public partial class WelcomePageLayout : UserControl
    {
        public WelcomePageLayout()
        {
            // Without this call the control's declared content and named elements are never
            // created.
            InitializeComponent();
        }
    }
}
