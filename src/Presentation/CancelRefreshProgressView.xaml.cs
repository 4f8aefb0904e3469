/*
 * Window code-behind that only loads its XAML; the settings handler shows it modally before
 * opening the settings window.
 */
using System.Windows;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// Interaction logic for CancelRefreshProgressView.xaml
    /// </summary>
    public partial class CancelRefreshProgressView : Window
    {
        public CancelRefreshProgressView()
        {
            InitializeComponent();
        }
    }
}
