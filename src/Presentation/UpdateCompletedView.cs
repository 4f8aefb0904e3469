using System.Windows;

namespace VELNORA.Desktop.Presentation
{
	/// <summary>
    /// Interaction logic for UpdateCompletedView.xaml
	/// </summary>
	public partial class UpdateCompletedView : Window
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateCompletedView" /> class.
        /// </summary>
        public UpdateCompletedView()
		{
			// Builds the window from its paired XAML.
			this.InitializeComponent();
		}
	}
}
