/*
 * Requests proxy credentials; the result comes back as a ProxyCredentials, or through the optional
 * cancelled callback.
 */
using System;
using System.Windows;

namespace VELNORA.Desktop.Messaging
{
    public class ShowProxyRequiredAlert
    {
        public ShowProxyRequiredAlert(string text, Action<ProxyCredentials> credentialsSetCallback)
        {
            AlertText = text;
            CredentialsSetCallback = credentialsSetCallback;
        }

        public string AlertText { get; private set; }

        public Action<ProxyCredentials> CredentialsSetCallback { get; private set; }
        public Action CredentialsCancelledCallback { get; set; }
    }

    public class ProxyCredentials
    {
        public ProxyCredentials(string username, string password)
        {
            Username = username;
            Password = password;
        }
        public string Username { get; private set; }
        public string Password { get; private set; }

        /// <summary>
        /// True when either the user name or the password is null or empty.
        /// </summary>
        public bool IsNullOrEmpty()
        {
            return String.IsNullOrEmpty(Username) || String.IsNullOrEmpty(Password);
        }

        /// <summary>
        /// Clears both parts to empty strings, after which IsNullOrEmpty returns true.
        /// </summary>
        public void Reset()
        {
            Username = "";
            Password = "";
        }
    }
}
