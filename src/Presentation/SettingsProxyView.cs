/*
 * Code-behind for the proxy credentials window; its constructor only loads the XAML-defined
 * content.
 */
namespace VELNORA.Desktop.Presentation
{
    using VELNORA.ComponentModel;
    using VELNORA.Desktop.Resources.Localization;
    using Topics.Radical.Windows.Presentation.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using Topics.Radical.ComponentModel.Messaging;
    using Topics.Radical.Diagnostics;
    using Topics.Radical.Windows.Presentation;
    using Topics.Radical.Windows.Presentation.Messaging;

    public partial class SettingsProxyView : Window
    {       
        public SettingsProxyView()
        {
            // Builds the element tree declared in the XAML so its bindings to the view model take
            // effect.
            this.InitializeComponent();
        }        
    }
}
