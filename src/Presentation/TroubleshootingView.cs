using System.Windows;
using System.Windows.Input;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// Troubleshooting window showing the collected logs
    /// </summary>
    public partial class TroubleshootingView : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TroubleshootingView" /> class.
        /// </summary>
        public TroubleshootingView()
        {
            // Builds the window from its paired XAML.
            InitializeComponent();
        }

        /// <summary>
        /// Runs in the tunnelling phase, so marking every key handled stops editing, navigation and
        /// shortcut keys before the element's own key handling sees them.
        /// </summary>
        private void UIElement_OnPreviewKeyDown(
            object sender,
            KeyEventArgs e)
        {
            // Always mark event as handled
            // This is the best way to intercept all keys
            e.Handled = true;
        }
    }
}
