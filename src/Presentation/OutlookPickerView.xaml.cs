/*
 * Code-behind for the Outlook folder picker window; its constructor only loads the XAML-defined
 * content, while the bound view model does the work.
 */
namespace VELNORA.Desktop.Presentation
{
    using VELNORA.Desktop.Resources.Localization;
    using VELNORA.Model;
    using Topics.Radical.Windows.Presentation.ComponentModel;
    using System.Linq.Expressions;
    using System.Windows;
    using System.Windows.Controls;
    using Topics.Radical.ComponentModel.Messaging;
    using Topics.Radical.Windows.Presentation;
    using Topics.Radical.Windows.Presentation.Messaging;

    [ViewManualRelease]
    public partial class OutlookPickerView
        : Window
    {
        public OutlookPickerView()
        {
            // Builds the element tree declared in the XAML, so the bindings to the view model
            // exist before the window is shown.
            this.InitializeComponent();
        }

    }
}
