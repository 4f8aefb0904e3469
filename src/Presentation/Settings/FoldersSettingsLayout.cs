using System.Windows.Controls;

namespace VELNORA.Desktop.Presentation.Settings
{
	/// <summary>
	/// Interaction logic for FoldersSettingsLayout.xaml
	/// </summary>
	public partial class FoldersSettingsLayout 
	{
		public FoldersSettingsLayout()
		{
			// Builds the layout from its paired XAML; run before touching named elements.
			InitializeComponent();
		}
	}
}
