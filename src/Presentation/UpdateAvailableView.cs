using System.Windows;

namespace VELNORA.Desktop.Presentation
{
	/// <summary>
    /// Interaction logic for UpdateAvailableView.xaml
	/// </summary>
	public partial class UpdateAvailableView : Window
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateAvailableView" /> class.
        /// </summary>
        public UpdateAvailableView()
		{
			// Builds the window from its paired XAML.
			this.InitializeComponent();
		}
	}
}
