using System.Windows;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// Interaction logic for HistoryView.xaml
    /// </summary>
    public partial class HistoryView : Window
    {
        public HistoryView()
        {
            InitializeComponent();
        }
    }
}
