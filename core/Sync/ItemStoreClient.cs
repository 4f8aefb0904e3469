/*
 * Moves a source's items between this machine and the service's item store, and every request
 * carries the session id held in the configuration. On 401, CheckSession logs in again and
 * overwrites that stored id, which List, Upload, Download and Delete then read. ItemUri builds all
 * item URIs. Upload and Download stream content in chunks through Copy and report progress as they
 * go.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using VELNORA.ComponentModel;
using VELNORA.Helpers;
using VELNORA.Sapi.Constants;

namespace VELNORA.Sync
{
    /// <summary>
    /// An item the service keeps for a source.
    /// </summary>
    internal class RemoteItem
    {
        public string Path { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Converted from the listing's Unix millisecond timestamp.
        /// </summary>
        public DateTime Modified { get; set; }
        public string Hash { get; set; }
    }

    /// <summary>
    /// The service's item store as the sync uses it: session check, list, upload, download and
    /// delete of a source's items. Failed calls throw the WebException.
    /// </summary>
    internal class ItemStoreClient
    {
        /// <summary>
        /// The largest read per step, so progress is reported at least once per 64 KiB moved.
        /// </summary>
        private const int ChunkSize = 64 * 1024;

        private readonly IApplicationConfiguration configuration;
        private readonly Rest rest;

        public ItemStoreClient(IApplicationConfiguration configuration)
        {
            this.configuration = configuration;
            this.rest = new Rest(configuration);
        }

        /// <summary>
        /// Checks the saved session. An unknown session (401) is replaced once by a new login with
        /// the saved credentials, or the access token for an OAuth2 account.
        /// </summary>
        public void CheckSession()
        {
            try
            {
                // Any failure other than 401 propagates unchanged.
                this.Send("GET", Rest.Combine(this.configuration.ServiceBaseUrl, "sapi/session")).Close();
            }
            catch (WebException ex) when (Rest.StatusOf(ex) == HttpStatusCode.Unauthorized)
            {
                // This retry builds its own login request; if that login fails, its exception
                // leaves the method in place of the 401.
                var request = this.rest.CreateHttpRequest(Rest.Combine(this.configuration.ServiceBaseUrl, "sapi/login"), "POST", null, null, null);
                var username = this.configuration.Username;
                var password = this.configuration.Password;
                if (this.configuration.AuthenticationType == LoginType.OAuth2)
                {
                    // Without a token the original 401 is rethrown; with one, the bearer header
                    // carries the login and the form fields are sent empty.
                    if (string.IsNullOrEmpty(this.configuration.AccessToken))
                    {
                        throw;
                    }

                    request.Headers[HttpRequestHeader.Authorization] = "Bearer " + this.configuration.AccessToken;
                    username = "";
                    password = "";
                }
                else if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    // A password account with no saved user name or password also rethrows the
                    // 401.
                    throw;
                }

                Rest.WriteBody(request, Rest.FormContentType, Encoding.UTF8.GetBytes(Rest.Form("username", username, "password", password)));
                // The new id replaces the stored one, so later calls use it; the session probe is
                // not repeated.
                this.configuration.SessionId = Rest.GetString(Rest.GetJson(request), "sessionId");
            }
        }

        public IList<RemoteItem> List(string sourceKey)
        {
            var request = this.rest.CreateHttpRequest(this.ItemUri(sourceKey, null), "GET", null, null, this.configuration.SessionId);
            var json = Rest.GetJson(request);
            object items;
            var result = new List<RemoteItem>();
            // A missing or non-list items value gives an empty list; entries that are not objects
            // are skipped.
            if (json.TryGetValue("items", out items) && items is IEnumerable)
            {
                foreach (var item in ((IEnumerable)items).OfType<Dictionary<string, object>>())
                {
                    result.Add(new RemoteItem
                    {
                        Path = Rest.GetString(item, "path"),
                        Size = Convert.ToInt64(item["size"]),
                        Modified = Time.FromUnixTimestampInMillisecs(Convert.ToInt64(item["modified"])),
                        Hash = Rest.GetString(item, "hash")
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Sends the content; <paramref name="progress"/> gets the bytes sent so far after each chunk.
        /// </summary>
        public void Upload(string sourceKey, string path, Stream content, long size, DateTime modifiedUtc, Action<long> progress)
        {
            // The modified time travels as a query parameter in Unix milliseconds; ItemUri has
            // already escaped the path part.
            var uri = new Uri(this.ItemUri(sourceKey, path).AbsoluteUri + "?modified=" + Time.UnixTimestampInMillisecs(modifiedUtc));
            var request = this.rest.CreateHttpRequest(uri, "PUT", null, null, this.configuration.SessionId);
            request.ContentType = "application/octet-stream";
            request.ContentLength = size;
            // With the length fixed and buffering off, the body streams straight to the
            // connection, so exactly size bytes have to be written.
            request.AllowWriteStreamBuffering = false;
            // A zero size opens no request stream and sends an empty body.
            if (size > 0)
            {
                using (var stream = request.GetRequestStream())
                {
                    Copy(content, stream, size, progress);
                }
            }

            Rest.Send(request).Close();
        }

        /// <summary>
        /// Writes the item's content to <paramref name="target"/>; <paramref name="progress"/> gets
        /// the bytes received so far after each chunk.
        /// </summary>
        public void Download(string sourceKey, string path, Stream target, Action<long> progress)
        {
            using (var response = this.Send("GET", this.ItemUri(sourceKey, path)))
            using (var stream = response.GetResponseStream())
            {
                // long.MaxValue lets Copy run until the response stream ends.
                Copy(stream, target, long.MaxValue, progress);
            }
        }

        public void Delete(string sourceKey, string path)
        {
            this.Send("DELETE", this.ItemUri(sourceKey, path)).Close();
        }

        private WebResponse Send(string method, Uri uri)
        {
            return Rest.Send(this.rest.CreateHttpRequest(uri, method, null, null, this.configuration.SessionId));
        }

        private Uri ItemUri(string sourceKey, string path)
        {
            // For source "book" and path "a b/c.txt" this gives sapi/items/book/a%20b/c.txt.
            // Segments are escaped one by one, so the slashes stay separators, and a null path
            // addresses the whole source.
            var relative = "sapi/items/" + Uri.EscapeDataString(sourceKey);
            if (path != null)
            {
                relative += "/" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString));
            }

            return Rest.Combine(this.configuration.ServiceBaseUrl, relative);
        }

        private static void Copy(Stream from, Stream to, long size, Action<long> progress)
        {
            var buffer = new byte[ChunkSize];
            long done = 0;
            int read;
            // Each read asks for at most the remaining count, so done never passes size. For size
            // 100000 it reads 65536 and then 34464, reporting 65536 and 100000. The loop also
            // stops early when Read returns 0.
            while (done < size && (read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, size - done))) > 0)
            {
                to.Write(buffer, 0, read);
                done += read;
                progress(done);
            }
        }
    }
}
