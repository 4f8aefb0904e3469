using System.Windows;

namespace VELNORA.Desktop.Presentation
{
	/// <summary>
    /// Interaction logic for OfflineMessageView.xaml
	/// </summary>
	public partial class OfflineMessageView : Window
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="OfflineMessageView" /> class.
        /// </summary>
        public OfflineMessageView()
		{
			// Builds the window from its paired XAML.
			this.InitializeComponent();
		}
	}
}
