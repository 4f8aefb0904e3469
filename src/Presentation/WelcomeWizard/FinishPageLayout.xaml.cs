/*
 * Code-behind for the finish page view; its constructor only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace VELNORA.Desktop.Presentation.WelcomeWizard
{
    /// <summary>
    /// Interaction logic for FinishPageLayout.xaml
    /// </summary>
    public partial class FinishPageLayout : UserControl
    {
        public FinishPageLayout()
        {
            InitializeComponent();
        }
    }
}
