using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using VELNORA.Model;

namespace VELNORA.Sync
{
    /// <summary>
    /// A contact as the service keeps it: UTF-8 text, the display name on the first line, then one
    /// <c>field=value</c> line per field in name order (both URL-escaped), so one contact always
    /// gives the same bytes and its hash tells whether it changed.
    /// </summary>
    internal static class ContactFormat
    {
        public static byte[] Write(OutlookContact contact)
        {
            var sb = new StringBuilder();
            sb.Append(Uri.EscapeDataString(contact.Name ?? "")).Append('\n');
            foreach (var field in contact.Fields.Where(f => !string.IsNullOrEmpty(f.Value)).OrderBy(f => f.Key, StringComparer.Ordinal))
            {
                sb.Append(Uri.EscapeDataString(field.Key)).Append('=').Append(Uri.EscapeDataString(field.Value)).Append('\n');
            }

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        public static OutlookContact Read(string key, byte[] content)
        {
            var lines = Encoding.UTF8.GetString(content).Split('\n');
            var fields = new Dictionary<string, string>();
            foreach (var line in lines.Skip(1))
            {
                var equal = line.IndexOf('=');
                if (equal > 0)
                {
                    fields[Uri.UnescapeDataString(line.Substring(0, equal))] = Uri.UnescapeDataString(line.Substring(equal + 1));
                }
            }

            return new OutlookContact(key, lines.Length > 0 ? Uri.UnescapeDataString(lines[0]) : "", fields);
        }

        /// <summary>
        /// The content's MD5 as lower-case hex, as the service lists it.
        /// </summary>
        public static string Hash(byte[] content)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
