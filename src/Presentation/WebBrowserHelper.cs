/*
 * Attached properties let a WPF WebBrowser be driven by binding: setting Url normalizes the string
 * to an http or https address, ends the WinINet browser session and navigates the browser.
 * NavigatedUrl and HtmlTitle only store values, since their change callbacks do nothing.
 * GetIECookie reads the cookies WinINet holds for a URI, retrying once with a larger buffer.
 */
using System;
using System.Text;
using System.Windows.Controls;
using System.Windows;
using VELNORA.Win32;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// WebBrowser dependency property to use with mvvm binding of WebBrowser Url
    /// This helper only supports HTTP protocol.
    /// </summary>
    public static class WebBrowserHelper
    {
        #region Url Property

        /// <summary>
        /// Every change of the attached value runs OnUrlChanged, which is where navigation happens.
        /// </summary>
        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.RegisterAttached("Url", typeof(string), typeof(WebBrowserHelper), new PropertyMetadata(OnUrlChanged));

        public static string GetUrl(DependencyObject dependencyObject)
        {
            return (string)dependencyObject.GetValue(UrlProperty);
        }

        public static void SetUrl(DependencyObject dependencyObject, string url)
        {
            dependencyObject.SetValue(UrlProperty, url);
        }

        private static void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Null, empty and "about:blank" values are ignored, so clearing the binding leaves the
            // current page loaded.
            if (e.NewValue == null)
            {
                return;
            }

            var browser = d as WebBrowser;
            var navigationUrl = e.NewValue.ToString();

            if (string.IsNullOrEmpty(navigationUrl))
            {
                return;
            }

            if (navigationUrl.Equals("about:blank"))
            {
                return;
            }

            if (!navigationUrl.StartsWith("http://") && !navigationUrl.StartsWith("https://"))
            {
                navigationUrl = "http://" + navigationUrl;
            }
            // Runs before the target type is checked, so the session is ended even when the
            // element is not a WebBrowser.
            API.InternetSetOption(0, API.Messages.INTERNET_OPTION_END_BROWSER_SESSION, null, 0); //to reset html cached info.
            // On any other element type nothing is navigated.
            if (null != browser)
            {
                browser.Navigate(navigationUrl);
            }
        }

        public static string GetIECookie(Uri uri)
        {
            int cookieSize = MAX_COOKIE_SIZE;
            var cookieData = new StringBuilder(cookieSize);
            // The first call uses a 256-character buffer; on failure cookieSize carries the value
            // WinINet reported, which sizes the second attempt.
            if (!API.InternetGetCookie(uri.ToString(), null, cookieData, ref cookieSize))
            {
                // if insufficient buffer, enlarge it and try again
                if (cookieSize < 0)
                {
                    return null;
                }
                cookieData = new StringBuilder(cookieSize);
                // Only one retry is made; a second failure returns null, the same result as when
                // no cookie can be read.
                if (!API.InternetGetCookie(uri.ToString(), null, cookieData, ref cookieSize))
                {
                    return null;
                }
            }
            return cookieData.ToString();
        }
        #endregion

        #region NavigatedUrl Attached Property

        /// <summary>
        /// Only stores a string on the element; its change callback does nothing.
        /// </summary>
        public static readonly DependencyProperty NavigatedUrlProperty =
            DependencyProperty.RegisterAttached("NavigatedUrl", typeof(string), typeof(WebBrowserHelper), new PropertyMetadata(OnNavigatedUrlChanged));

        public static string GetNavigatedUrl(DependencyObject dependencyObject)
        {
            return (string)dependencyObject.GetValue(NavigatedUrlProperty);
        }

        public static void SetNavigatedUrl(DependencyObject dependencyObject, string url)
        {
            dependencyObject.SetValue(NavigatedUrlProperty, url);
        }

        private static void OnNavigatedUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            //nothing
        }
        #endregion

        #region HTML Attached Property

        /// <summary>
        /// Like NavigatedUrl, a plain storage slot with an empty change callback.
        /// </summary>
        public static readonly DependencyProperty HtmlTitleProperty =
            DependencyProperty.RegisterAttached("HtmlTitle", typeof(string), typeof(WebBrowserHelper), new PropertyMetadata(OnHtmlTitleChanged));

        /// <summary>
        /// Initial StringBuilder capacity for GetIECookie, in characters.
        /// </summary>
        private const int MAX_COOKIE_SIZE = 256;

        public static string GetHtmlTitle(DependencyObject dependencyObject)
        {
            return (string)dependencyObject.GetValue(HtmlTitleProperty);
        }

        public static void SetHtmlTitle(DependencyObject dependencyObject, string value)
        {
            dependencyObject.SetValue(HtmlTitleProperty, value);
        }

        private static void OnHtmlTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            //nothing
        }
        #endregion
    }
}
