using System.Windows;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// Interaction logic for WelcomeWizardView.xaml
    /// </summary>
    public partial class WelcomeWizardView : Window
    {
        /// <summary>
        /// The layout is defined in XAML; this only loads it.
        /// </summary>
        public WelcomeWizardView()
        {
            this.InitializeComponent();
        }
    }
}
