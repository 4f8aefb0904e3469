// Stand-in for the cloud service's item store: the session check the sync starts with, and the items (files,
// contacts) each user's sync sources keep on the service, listed, uploaded, downloaded and deleted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SapiServer
{
    public partial class Server
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        partial void MapItemRoutes()
        {
            this.Map("GET", "/sapi/session", this.CheckSession);
            this.Map("GET", "/sapi/items/", this.GetItem);
            this.Map("PUT", "/sapi/items/", this.PutItem);
            this.Map("DELETE", "/sapi/items/", this.DeleteItem);
        }

        private void CheckSession(Call call)
        {
            if (!this.Authorize(call))
            {
                return;
            }

            call.Answer(200, new { userid = call.User });
        }

        /// <summary>
        /// <c>items/&lt;source&gt;</c> lists the source's items; <c>items/&lt;source&gt;/&lt;path&gt;</c> answers the item's content.
        /// </summary>
        private void GetItem(Call call)
        {
            string root;
            string file;
            if (!this.ResolveItem(call, out root, out file))
            {
                return;
            }

            if (file == null)
            {
                var items = new List<object>();
                lock (this.SyncRoot)
                {
                    if (Directory.Exists(root))
                    {
                        foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        {
                            items.Add(DescribeItem(root, f));
                        }
                    }
                }

                call.Answer(200, new { items = items });
                return;
            }

            byte[] content;
            lock (this.SyncRoot)
            {
                content = File.Exists(file) ? File.ReadAllBytes(file) : null;
            }

            if (content == null)
            {
                call.Fail(404, "No such item: " + call.PathRest);
                return;
            }

            call.AnswerBytes(200, "application/octet-stream", content);
        }

        /// <summary>
        /// Stores the body as the item's content; query <c>modified</c> (Unix milliseconds) is its time.
        /// </summary>
        private void PutItem(Call call)
        {
            string root;
            string file;
            if (!this.ResolveItem(call, out root, out file))
            {
                return;
            }

            var modified = long.Parse(call.Query["modified"]);
            var content = call.ReadBody();
            lock (this.SyncRoot)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, content);
                File.SetLastWriteTimeUtc(file, Epoch.AddMilliseconds(modified));
            }

            call.Answer(200, null);
        }

        private void DeleteItem(Call call)
        {
            string root;
            string file;
            if (!this.ResolveItem(call, out root, out file))
            {
                return;
            }

            bool deleted = false;
            lock (this.SyncRoot)
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                    deleted = true;
                }
            }

            if (!deleted)
            {
                call.Fail(404, "No such item: " + call.PathRest);
                return;
            }

            call.Answer(200, null);
        }

        /// <summary>
        /// Checks the session, then gives the source's folder and, when the call names an item, its file;
        /// answers 401/402 itself.
        /// </summary>
        private bool ResolveItem(Call call, out string root, out string file)
        {
            var rest = call.PathRest;
            var slash = rest.IndexOf('/');
            var source = slash < 0 ? rest : rest.Substring(0, slash);
            var path = slash < 0 ? "" : rest.Substring(slash + 1);
            root = null;
            file = null;

            if (!this.Authorize(call))
            {
                return false;
            }

            root = Path.Combine(this.UserFolder("items", call.User), source);
            if (path.Length == 0)
            {
                return true;
            }

            file = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
            return true;
        }

        private static Dictionary<string, object> DescribeItem(string root, string file)
        {
            var info = new FileInfo(file);
            string hash;
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
            {
                hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }

            return new Dictionary<string, object>
            {
                { "path", file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/') },
                { "size", info.Length },
                { "modified", (long)(info.LastWriteTimeUtc - Epoch).TotalMilliseconds },
                { "hash", hash }
            };
        }
    }
}
