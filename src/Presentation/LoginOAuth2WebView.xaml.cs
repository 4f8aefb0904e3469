using System.Windows;
using System.Windows.Navigation;
using MSHTML;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// Hosts the OAuth2 sign-in page. The browser reports each address it reaches and each page
    /// title it loads through WebBrowserHelper, where the view model parses the redirect.
    /// </summary>
    public partial class LoginOAuth2WebView : Window
    {
        public LoginOAuth2WebView()
        {
            InitializeComponent();
        }

        private void OnBrowserNavigated(object sender, NavigationEventArgs e)
        {
            WebBrowserHelper.SetNavigatedUrl(this.Browser, e.Uri == null ? null : e.Uri.ToString());
        }

        /// <summary>
        /// The title is read once the page has loaded; the redirect page may carry the
        /// authorization response in it.
        /// </summary>
        private void OnBrowserLoadCompleted(object sender, NavigationEventArgs e)
        {
            var document = this.Browser.Document as IHTMLDocument2;
            WebBrowserHelper.SetHtmlTitle(this.Browser, document == null ? null : document.title);
        }
    }
}
