/*
 * Requests the login web view and carries the callback that receives its outcome as an
 * OAuth2Results.
 */
using System;

namespace VELNORA.Desktop.Messaging
{
    public class ShowLoginOAuth2WebView
    {
        public ShowLoginOAuth2WebView(Action<OAuth2Results> loginCompletedCallback)
        {
            this.LoginCompletedCallback = loginCompletedCallback;
        }

        public Action<OAuth2Results> LoginCompletedCallback { get; private set; }
    }

    public class OAuth2Results
    {
        public OAuth2Results(bool succedeed, string authorizationToken, string accessToken, string refreshToken, string username)
        {
            Succedeed = succedeed;
            AuthorizationToken = authorizationToken;
            AccessToken = accessToken;
            // RefreshToken stays null when none is given, so it is never an empty string.
            if (!String.IsNullOrEmpty(refreshToken))
            {
                RefreshToken = refreshToken;
            }

            Username = username;
        }

        /// <summary>
        /// False when the dialog was not accepted; the other values are still filled in that case.
        /// </summary>
        public bool Succedeed { get; private set; }
        public string Username { get; private set; }
        public string AuthorizationToken { get; private set; }
        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }

    }
}
