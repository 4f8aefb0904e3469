// Stand-in for the cloud service's SAPI calls: login and logout, server information, account and profile
// properties, sync reports, log upload, and the Wassup login that precedes a SAPI login.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SapiServer
{
    public partial class Server
    {
        public const int SapiVersion = 4;

        private readonly Dictionary<string, string> wassupTokens = new Dictionary<string, string>();

        private void MapSapiRoutes()
        {
            this.Map("POST", "/sapi/login", this.Login);
            this.Map("POST", "/sapi/logout", this.Logout);
            this.Map("GET", "/sapi/system/information", call => call.Answer(200, new { sapiVersion = SapiVersion }));
            this.Map("GET", "/sapi/user/account", this.GetAccount);
            this.Map("GET", "/sapi/user/profile/", this.GetProfileProperty);
            this.Map("POST", "/sapi/user/profile/", this.SetProfileProperty);
            this.Map("POST", "/sapi/report", call => this.Store(call, "reports", ".txt"));
            this.Map("POST", "/sapi/logs", call => this.Store(call, "logs", ".zip"));
            this.Map("POST", "/wassup/login", this.WassupLogin);
        }

        private void Login(Call call)
        {
            var form = call.ReadForm();
            string user = null;
            string accessToken = null;
            var authorization = call.Request.Headers["Authorization"] ?? "";
            if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                accessToken = authorization.Substring(7).Trim();
                user = this.UserOfAccessToken(accessToken);
            }
            else
            {
                var username = form["username"] ?? "";
                lock (this.SyncRoot)
                {
                    if (this.wassupTokens.TryGetValue(username, out user))
                    {
                        this.wassupTokens.Remove(username);
                    }
                }

                if (user == null && this.CheckPassword(username, form["password"] ?? ""))
                {
                    user = username;
                }
            }

            if (user == null)
            {
                call.Fail(401, "Wrong user name, password or token.");
                return;
            }

            if (!this.HasSubscription(user))
            {
                call.Fail(402, "The account has no subscription.");
                return;
            }

            call.Answer(200, new { sessionId = this.OpenSession(user, accessToken), userid = user });
        }

        private void Logout(Call call)
        {
            lock (this.SyncRoot)
            {
                this.sessions.Remove(call.Request.Headers[SessionHeader] ?? "");
            }

            call.Answer(200, null);
        }

        private void GetAccount(Call call)
        {
            if (!this.Authorize(call))
            {
                return;
            }

            var profile = this.ReadProfile(call.User);
            string firstname, lastname;
            profile.TryGetValue("firstname", out firstname);
            profile.TryGetValue("lastname", out lastname);
            call.Answer(200, new { userid = call.User, firstname = firstname ?? "", lastname = lastname ?? "" });
        }

        private void GetProfileProperty(Call call)
        {
            if (!this.Authorize(call))
            {
                return;
            }

            string value;
            if (this.ReadProfile(call.User).TryGetValue(call.PathRest, out value))
            {
                call.Answer(200, new { name = call.PathRest, value = value });
            }
            else
            {
                call.Fail(404, "Property not set: " + call.PathRest);
            }
        }

        private void SetProfileProperty(Call call)
        {
            if (!this.Authorize(call))
            {
                return;
            }

            var value = call.ReadForm()["value"] ?? "";
            lock (this.SyncRoot)
            {
                var profile = this.ReadProfile(call.User);
                profile[call.PathRest] = value;
                File.WriteAllLines(this.ProfileFile(call.User), profile.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            }

            call.Answer(200, new { name = call.PathRest, value = value });
        }

        private string ProfileFile(string user)
        {
            Directory.CreateDirectory(Path.Combine(this.DataFolder, "profiles"));
            return Path.Combine(this.DataFolder, "profiles", Uri.EscapeDataString(user) + ".txt");
        }

        private Dictionary<string, string> ReadProfile(string user)
        {
            var profile = new Dictionary<string, string>();
            lock (this.SyncRoot)
            {
                var file = this.ProfileFile(user);
                if (File.Exists(file))
                {
                    foreach (var line in File.ReadAllLines(file))
                    {
                        var equals = line.IndexOf('=');
                        if (equals > 0)
                        {
                            profile[Uri.UnescapeDataString(line.Substring(0, equals))] = Uri.UnescapeDataString(line.Substring(equals + 1));
                        }
                    }
                }
            }

            return profile;
        }

        private void Store(Call call, string area, string extension)
        {
            if (!this.Authorize(call))
            {
                return;
            }

            var body = call.ReadBody();
            lock (this.SyncRoot)
            {
                var folder = this.UserFolder(area, call.User);
                var name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
                var file = Path.Combine(folder, name + extension);
                for (var i = 1; File.Exists(file); i++)
                {
                    file = Path.Combine(folder, name + "-" + i + extension);
                }

                File.WriteAllBytes(file, body);
            }

            call.Answer(200, null);
        }

        private void WassupLogin(Call call)
        {
            var form = call.ReadForm();
            var user = form["username"] ?? "";
            if (!this.CheckPassword(user, form["password"] ?? ""))
            {
                call.Fail(403, "Wrong user name or password.");
                return;
            }

            var token = NewToken();
            lock (this.SyncRoot)
            {
                this.wassupTokens[token] = user;
            }

            call.Answer(200, new { token = token });
        }
    }
}
