using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VELNORA.Data;
using VELNORA.Model;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// The sync history, kept by a HistoryStore: the sync adds entries, the history view pages
    /// through them newest first.
    /// </summary>
    public class HistoryService : IHistoryService
    {
        private readonly HistoryStore store;

        /// <summary>
        /// Keeps the history in %APPDATA%\VELNORA\History.
        /// </summary>
        public HistoryService()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VELNORA", "History"))
        {
        }

        public HistoryService(string folder)
        {
            this.store = new HistoryStore(folder);
        }

        /// <summary>
        /// Makes sure the store exists; false when it cannot be created.
        /// </summary>
        public bool TempEnsureIsHistorySchemaDefined()
        {
            try
            {
                this.store.EnsureCreated();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// The page (0-based) of entries, newest first, with the count of all entries.
        /// </summary>
        public Task<PageInfo<HistoryEntry>> LoadHistoryPageAsync(long pageIndex, long pageSize)
        {
            return Task.Run(() =>
            {
                var entries = this.store.ReadEntriesNewestFirst();
                var page = entries.Skip((int)(pageIndex * pageSize)).Take((int)pageSize).ToList();
                return new PageInfo<HistoryEntry>(page, entries.Count);
            });
        }

        public Task<IEnumerable<ActivityItemDetails>> LoadHistoryEntryDetails(HistoryEntry entry)
        {
            return Task.Run(() => (IEnumerable<ActivityItemDetails>)this.store.ReadDetails(entry.Id));
        }

        public void Add(HistoryEntry entry, IEnumerable<ActivityItemDetails> details)
        {
            this.store.Add(entry, details);
        }

        public void Clear()
        {
            this.store.Clear();
        }
    }
}
