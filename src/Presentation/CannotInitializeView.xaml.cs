using System.Windows;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// Interaction logic for CannotInitializeView.xaml
    /// </summary>
    public partial class CannotInitializeView : Window
    {
        public CannotInitializeView()
        {
            InitializeComponent();
        }
    }
}
