/*
 * Plain result holders for calls to the service: LoginResult flags how a login ended,
 * ServerInformation carries the server's version or an error, its event args wrap it for the
 * completion event, and UserAccountInfo holds the account's names.
 */
using System;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// The outcome of a login call.
    /// </summary>
    public class LoginResult
    {
        public LoginResult()
        {
            // A new result starts at -1, the no-code value, so it reports no code until a caller
            // sets one.
            this.ServerErrorCode = -1;
        }

        public bool Succedeed { get; set; }
        public bool PaymentRequired { get; set; }
        public bool Forbidden { get; set; }
        public bool ProxyCredentialRequired { get; set; }
        public bool ExpectationFailed { get; set; }

        /// <summary>The HTTP or service error code, -1 when there is none.</summary>
        public int ServerErrorCode { get; set; }
        public Exception Error { get; set; }
    }

    public class ServerInformation
    {
        public Exception Error { get; set; }
        public int ServerSapiVersion { get; set; }
    }

    public class GetServerInformationCompletedEventArgs : EventArgs
    {
        public GetServerInformationCompletedEventArgs(ServerInformation serverInformation)
        {
            this.ServerInformation = serverInformation;
        }

        public ServerInformation ServerInformation { get; private set; }
    }

    public class UserAccountInfo
    {
        public string Userid { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
    }
}
