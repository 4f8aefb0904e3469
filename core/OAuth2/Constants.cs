namespace VELNORA.OAuth2
{
    /// <summary>
    /// Names of the OAuth2 authorization-code flow's parameters.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The redirect URI that asks the provider to put the answer in the page title instead of redirecting.
        /// </summary>
        public const string RedirectToHTMLTitle = "urn:ietf:wg:oauth:2.0:oob";

        public static class AuthResponseErrorCodes
        {
            public const string TsCsDisagreed = "tcs_disagreed";
        }

        public static class AuthRequestParams
        {
            public const string ResponseType = "response_type";
            public const string ClientId = "client_id";
            public const string State = "state";
            public const string RedirectUri = "redirect_uri";
            public const string Scope = "scope";
            public const string AccessType = "access_type";
            public const string LoginUIType = "login_ui_type";
            public const string Strength = "strength";
            public const string Lang = "lang";
        }

        public static class AuthResponseParams
        {
            public const string Code = "code";
            public const string State = "state";
            // With its "=", so that it is no prefix of error_description and error_uri.
            public const string Error = "error=";
            public const string ErrorDescription = "error_description";
            public const string ErrorUri = "error_uri";
        }
    }
}
