/*
 * Carries the outcome of token requests: the token endpoint's answer or the exception that stopped
 * it, the event argument that delivers that answer, and the result of a revocation.
 */
using System;

namespace VELNORA.OAuth2
{
    /// <summary>
    /// The answer of the token endpoint (or the error that prevented it).
    /// </summary>
    public class AccessTokenResponse
    {
        /// <summary>
        /// When set, the request failed and the token fields keep their defaults.
        /// </summary>
        public Exception Error { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Taken from expires_in; 0 when the answer has none.
        /// </summary>
        public int ExpiresIn { get; set; }
        public string Scope { get; set; }
        /// <summary>
        /// Set to UTC now when the answer is read, not taken from the server.
        /// </summary>
        public DateTime LastRefreshDate { get; set; }
    }

    public class AccessTokenResponseEventArgs : EventArgs
    {
        public AccessTokenResponseEventArgs(AccessTokenResponse response)
        {
            this.Response = response;
        }

        public AccessTokenResponse Response { get; private set; }
    }

    public class RevokeAccessTokenResult
    {
        /// <summary>
        /// True only when the revoke request completed without an exception; otherwise Error holds
        /// that exception.
        /// </summary>
        public bool Succedeed { get; set; }
        public Exception Error { get; set; }
    }
}
