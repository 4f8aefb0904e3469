using System.Windows.Controls;

namespace VELNORA.Desktop.Presentation.WelcomeWizard
{
    /// <summary>
    /// Interaction logic for LoginPageLayout.xaml
    /// </summary>
    public partial class LoginPageLayout : UserControl
    {
        public LoginPageLayout()
        {
            InitializeComponent();
        }
    }
}
