using System.Windows;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// Interaction logic for TermsAndConditionsView.xaml
    /// </summary>
    public partial class TermsAndConditionsView : Window
    {
        public TermsAndConditionsView()
        {
            InitializeComponent();
        }
    }
}
