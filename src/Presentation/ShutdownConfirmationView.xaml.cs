using System.Windows;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// Interaction logic for ShutdownConfirmationView.xaml
    /// </summary>
    public partial class ShutdownConfirmationView : Window
    {
        public ShutdownConfirmationView()
        {
            InitializeComponent();
        }
    }
}
