/*
 * Keeps the sync history in two text files with one record per line; each record is a dictionary
 * serialized to a JSON object by JavaScriptSerializer. Add appends one entry line and its item
 * lines, and tags each item with the entry's new id. The read methods parse a whole file on each
 * call and then sort or filter in memory. Every public method locks one object, so calls on the
 * same instance run one at a time; the lock covers only this instance. Field names and formats on
 * disk are set by the hand-written record mapping, not by the model classes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using VELNORA.Model;

namespace VELNORA.Data
{
    /// <summary>
    /// The sync history in two plain files of its folder, one JSON object a line:
    /// entries.txt (the entries) and details.txt (their items, by entry id).
    /// </summary>
    public class HistoryStore
    {
        private const string EntriesFileName = "entries.txt";
        private const string DetailsFileName = "details.txt";

        /// <summary>
        /// Taken by every public method; Add calls EnsureCreated while holding it, which works
        /// because lock is re-entrant on the same thread.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly string folder;
        /// <summary>
        /// One serializer per store, used only while syncRoot is held.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        public HistoryStore(string folder)
        {
            this.folder = folder;
        }

        private string EntriesPath
        {
            get { return Path.Combine(this.folder, EntriesFileName); }
        }

        private string DetailsPath
        {
            get { return Path.Combine(this.folder, DetailsFileName); }
        }

        /// <summary>
        /// Creates the folder and the empty files when missing.
        /// </summary>
        public void EnsureCreated()
        {
            lock (this.syncRoot)
            {
                // Succeeds without change when the folder already exists.
                Directory.CreateDirectory(this.folder);
                foreach (var path in new[] { this.EntriesPath, this.DetailsPath })
                {
                    // Existing files are left as they are, so stored history survives repeated
                    // calls.
                    if (!File.Exists(path))
                    {
                        File.WriteAllText(path, string.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the entry, giving it the next id, and its items.
        /// </summary>
        public void Add(HistoryEntry entry, IEnumerable<ActivityItemDetails> details)
        {
            lock (this.syncRoot)
            {
                this.EnsureCreated();
                var entries = this.ReadEntries();
                // The id is the maximum in the file plus one, read fresh each time: with ids 1, 2
                // and 5 stored, the new entry gets 6, and an empty file gives 1. Because Clear
                // empties the file, ids start again at 1 after it. The caller's entry object
                // receives the id.
                entry.Id = entries.Count == 0 ? 1 : entries.Max(e => e.Id) + 1;
                // The entry line is appended before the detail lines, so an exception between the
                // two appends leaves the entry stored without its items.
                File.AppendAllText(this.EntriesPath, this.serializer.Serialize(ToRecord(entry)) + Environment.NewLine, Encoding.UTF8);

                var lines = new StringBuilder();
                // Null details are accepted, and the entry is then stored with no items.
                foreach (var item in details ?? Enumerable.Empty<ActivityItemDetails>())
                {
                    // Sets the id on the caller's item objects as well, which is how ReadDetails
                    // later finds them.
                    item.EntryId = entry.Id;
                    lines.AppendLine(this.serializer.Serialize(ToRecord(item)));
                }

                // All detail lines go out in one append; with no items an empty string is
                // appended, which leaves the file unchanged.
                File.AppendAllText(this.DetailsPath, lines.ToString(), Encoding.UTF8);
            }
        }

        /// <summary>
        /// The entries from the newest (ended last) to the oldest.
        /// </summary>
        public IList<HistoryEntry> ReadEntriesNewestFirst()
        {
            lock (this.syncRoot)
            {
                // Newest EndedOn first; when two entries share the same tick, the higher id comes
                // first, so id 7 is listed before id 6.
                return this.ReadEntries().OrderByDescending(e => e.EndedOn).ThenByDescending(e => e.Id).ToList();
            }
        }

        public IList<ActivityItemDetails> ReadDetails(long entryId)
        {
            lock (this.syncRoot)
            {
                // Each call parses the whole details file and keeps only the lines for this entry,
                // so the cost grows with the total history, not with one entry.
                return this.ReadLines(this.DetailsPath)
                    .Select(FromDetailsRecord)
                    .Where(d => d.EntryId == entryId)
                    .ToList();
            }
        }

        public void Clear()
        {
            lock (this.syncRoot)
            {
                foreach (var path in new[] { this.EntriesPath, this.DetailsPath })
                {
                    if (File.Exists(path))
                    {
                        // The files are emptied rather than deleted, so the store stays usable
                        // without calling EnsureCreated again; a missing file stays missing.
                        File.WriteAllText(path, string.Empty);
                    }
                }
            }
        }

        private List<HistoryEntry> ReadEntries()
        {
            return this.ReadLines(this.EntriesPath).Select(FromEntryRecord).ToList();
        }

        private IEnumerable<Dictionary<string, object>> ReadLines(string path)
        {
            if (!File.Exists(path))
            {
                return Enumerable.Empty<Dictionary<string, object>>();
            }

            // Blank lines are skipped; a line that is not valid JSON makes Deserialize throw, and
            // the whole read fails.
            return File.ReadAllLines(path, Encoding.UTF8)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => this.serializer.Deserialize<Dictionary<string, object>>(l))
                .ToList();
        }

        private static Dictionary<string, object> ToRecord(HistoryEntry entry)
        {
            // endedOn is converted to UTC, with an Unspecified kind treated as local, and stored
            // as invariant ticks text so the full 64-bit value round-trips through long.Parse in
            // FromEntryRecord.
            var record = new Dictionary<string, object>
            {
                { "id", entry.Id },
                { "endedOn", entry.EndedOn.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture) },
                { "hasErrors", entry.HasErrors },
                { "itemsCount", entry.ItemsCount }
            };

            var media = entry as MediaHistoryEntry;
            var contact = entry as ContactHistoryEntry;
            // An entry of neither type is stored with only the four common fields.
            if (media != null)
            {
                record["kind"] = "media";
                // Enums are stored by name and read back through Parse.
                record["type"] = media.Type.ToString();
                record["result"] = media.Result.ToString();
            }
            else if (contact != null)
            {
                record["kind"] = "contact";
                record["type"] = contact.Type.ToString();
                record["result"] = contact.Result.ToString();
            }

            return record;
        }

        private static HistoryEntry FromEntryRecord(Dictionary<string, object> record)
        {
            HistoryEntry entry;
            var type = (string)record["type"];
            var result = (string)record["result"];
            // Any kind other than "media" is read as a contact entry.
            if ((string)record["kind"] == "media")
            {
                entry = new MediaHistoryEntry { Type = Parse<MediaActivityType>(type), Result = Parse<MediaActivityResult>(result) };
            }
            else
            {
                entry = new ContactHistoryEntry { Type = Parse<PimActivityType>(type), Result = Parse<PimActivityResult>(result) };
            }

            // The deserializer returns whichever numeric type fits the value, so Convert is used
            // rather than a cast.
            entry.Id = Convert.ToInt64(record["id"], CultureInfo.InvariantCulture);
            // The ticks are marked Utc because ToRecord converted them before writing.
            entry.EndedOn = new DateTime(long.Parse((string)record["endedOn"], CultureInfo.InvariantCulture), DateTimeKind.Utc);
            entry.HasErrors = (bool)record["hasErrors"];
            entry.ItemsCount = Convert.ToInt32(record["itemsCount"], CultureInfo.InvariantCulture);
            return entry;
        }

        private static Dictionary<string, object> ToRecord(ActivityItemDetails item)
        {
            var record = new Dictionary<string, object>
            {
                { "entryId", item.EntryId },
                { "itemName", item.ItemName },
                { "localPath", item.LocalPath }
            };

            // Plain items get no "type" key; FromDetailsRecord uses that key's presence to choose
            // the class.
            var media = item as MediaActivityItemDetails;
            if (media != null)
            {
                record["type"] = media.Type.ToString();
                record["itemPath"] = media.ItemPath;
            }

            return record;
        }

        private static ActivityItemDetails FromDetailsRecord(Dictionary<string, object> record)
        {
            ActivityItemDetails item;
            object type;
            if (record.TryGetValue("type", out type))
            {
                item = new MediaActivityItemDetails { Type = Parse<MediaActivityType>((string)type), ItemPath = (string)record["itemPath"] };
            }
            else
            {
                item = new ActivityItemDetails();
            }

            item.EntryId = Convert.ToInt64(record["entryId"], CultureInfo.InvariantCulture);
            item.ItemName = (string)record["itemName"];
            item.LocalPath = (string)record["localPath"];
            return item;
        }

        private static T Parse<T>(string value) where T : struct
        {
            T result;
            // A name that is unknown or null gives default(T), the enum's zero value, instead of
            // throwing; Enum.TryParse also accepts numeric text.
            return Enum.TryParse(value, out result) ? result : default(T);
        }
    }
}
