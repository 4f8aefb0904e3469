// Stand-in for the cloud service's OAuth2 provider: the authorize login page, codes, access and refresh tokens,
// their revocation, and the logout that ends the SAPI sessions opened with a token.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;

namespace SapiServer
{
    public partial class Server
    {
        private const string RedirectToHtmlTitle = "urn:ietf:wg:oauth:2.0:oob";
        private const int AccessTokenLifetime = 3600;

        private readonly Dictionary<string, Grant> codes = new Dictionary<string, Grant>();
        private readonly Dictionary<string, Grant> tokens = new Dictionary<string, Grant>();

        private void MapOAuth2Routes()
        {
            this.Map("GET", "/oauth2/authorize", call => this.ShowLoginForm(call, call.Query, null));
            this.Map("POST", "/oauth2/authorize", this.SignIn);
            this.Map("GET", "/oauth2/callback", call => call.AnswerText(200, "text/html; charset=utf-8", "<!DOCTYPE html><html><head><title>Signed in</title></head><body>Signed in.</body></html>"));
            this.Map("POST", "/oauth2/token", this.IssueToken);
            this.Map("POST", "/oauth2/revoke", this.Revoke);
            this.Map("POST", "/oauth2/logout", this.OAuth2Logout);
        }

        /// <summary>
        /// The login form, carrying the authorize call's client_id, state, redirect_uri and scope.
        /// </summary>
        private void ShowLoginForm(Call call, NameValueCollection parameters, string error)
        {
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><title>Sign in</title></head><body>");
            if (error != null)
            {
                html.Append("<p>").Append(HttpUtility.HtmlEncode(error)).Append("</p>");
            }

            html.Append("<form method=\"post\" action=\"authorize\">");
            foreach (var name in new[] { "client_id", "state", "redirect_uri", "scope" })
            {
                html.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\">", name, HttpUtility.HtmlAttributeEncode(parameters[name] ?? ""));
            }

            html.Append("<p>User <input name=\"username\"></p><p>Password <input type=\"password\" name=\"password\"></p>");
            html.Append("<p><button type=\"submit\">Sign in</button></p></form></body></html>");
            call.AnswerText(200, "text/html; charset=utf-8", html.ToString());
        }

        private void SignIn(Call call)
        {
            var form = call.ReadForm();
            var user = form["username"] ?? "";
            if (!this.CheckPassword(user, form["password"] ?? ""))
            {
                this.ShowLoginForm(call, form, "Wrong user name or password.");
                return;
            }

            var code = NewToken();
            lock (this.SyncRoot)
            {
                this.codes[code] = new Grant
                {
                    User = user,
                    ClientId = form["client_id"],
                    RedirectUri = form["redirect_uri"] ?? "",
                    Scope = form["scope"] ?? "",
                    Expires = DateTime.UtcNow.AddMinutes(10)
                };
            }

            var answer = "code=" + code + "&state=" + Uri.EscapeDataString(form["state"] ?? "");
            var redirectUri = form["redirect_uri"];
            if (string.IsNullOrEmpty(redirectUri) || redirectUri == RedirectToHtmlTitle)
            {
                call.AnswerText(200, "text/html; charset=utf-8", "<!DOCTYPE html><html><head><title>" + answer + "</title></head><body>Signed in.</body></html>");
                return;
            }

            // The code and state go in the fragment in this stub, while the OAuth2 code flow adds
            // them to the query of the redirect URI.
            call.Response.RedirectLocation = redirectUri + "#" + answer;
            call.Answer(302, null);
        }

        private void IssueToken(Call call)
        {
            var form = call.ReadForm();
            var clientId = form["client_id"];
            var authorization = call.Request.Headers["Authorization"] ?? "";
            if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                // Only the client id before the colon is used and the secret is ignored, unlike an
                // OAuth2 token endpoint, which authenticates a client that sends Basic
                // credentials.
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
                clientId = pair.Split(':')[0];
            }

            // grant_type is never read, so a refresh token sent here fails as an unknown code,
            // while an OAuth2 token endpoint trades a refresh token for a new access token.
            var code = form["code"] ?? "";
            Grant grant;
            lock (this.SyncRoot)
            {
                if (this.codes.TryGetValue(code, out grant))
                {
                    this.codes.Remove(code);
                }
            }

            if (grant == null || grant.Expires < DateTime.UtcNow || grant.ClientId != clientId || grant.RedirectUri != (form["redirect_uri"] ?? ""))
            {
                call.Answer(400, new Dictionary<string, object> { { "error", "invalid_grant" }, { "error_description", "Unknown, used or expired code, or another client or redirect URI." } });
                return;
            }

            var access = new Grant { User = grant.User, ClientId = clientId, Scope = grant.Scope, Expires = DateTime.UtcNow.AddSeconds(AccessTokenLifetime), Pair = NewToken() };
            var accessToken = NewToken();
            lock (this.SyncRoot)
            {
                this.tokens[accessToken] = access;
                this.tokens[access.Pair] = new Grant { User = grant.User, ClientId = clientId, Scope = grant.Scope, Expires = DateTime.MaxValue, Pair = accessToken, IsRefresh = true };
            }

            call.Answer(200, new Dictionary<string, object>
            {
                { "access_token", accessToken },
                { "token_type", "Bearer" },
                { "expires_in", AccessTokenLifetime },
                { "refresh_token", access.Pair },
                { "scope", grant.Scope }
            });
        }

        private void Revoke(Call call)
        {
            var token = call.ReadForm()["token"] ?? "";
            lock (this.SyncRoot)
            {
                Grant grant;
                if (this.tokens.TryGetValue(token, out grant))
                {
                    this.tokens.Remove(token);
                    this.tokens.Remove(grant.Pair);
                }
            }

            call.Answer(200, null);
        }

        private void OAuth2Logout(Call call)
        {
            var token = call.Query["access_token"] ?? "";
            lock (this.SyncRoot)
            {
                foreach (var id in this.sessions.Where(s => s.Value.AccessToken == token).Select(s => s.Key).ToList())
                {
                    this.sessions.Remove(id);
                }
            }

            call.Answer(200, null);
        }

        private string UserOfAccessToken(string token)
        {
            lock (this.SyncRoot)
            {
                Grant grant;
                if (this.tokens.TryGetValue(token, out grant) && !grant.IsRefresh && grant.Expires > DateTime.UtcNow)
                {
                    return grant.User;
                }

                return null;
            }
        }

        private class Grant
        {
            public string User;
            public string ClientId;
            public string RedirectUri;
            public string Scope;
            public DateTime Expires;
            public string Pair;
            public bool IsRefresh;
        }
    }
}
