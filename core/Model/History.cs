/*
 * Defines the rows of the sync history: one abstract base for the shared id, end time, error flag
 * and item count, and one subclass per kind of source. Media rows use their own activity and
 * result enums. Contact and calendar rows share the PIM enums.
 */
using System;

namespace VELNORA.Model
{
    public enum MediaActivityType
    {
        /// <summary>
        /// Explicit zero makes a freshly created entry read as None until its type is set.
        /// </summary>
        None = 0,
        LocalAdd,
        LocalUpdate,
        LocalDelete,
        RemoteAdd,
        RemoteUpdate,
        RemoteDelete,
        ItemExcluded
    }

    public enum MediaActivityResult
    {
        /// <summary>
        /// Success is zero, so an entry whose result is never assigned reads as a success.
        /// </summary>
        Success = 0,
        BlockedByExtensionOrSize,
        UndefinedError
    }

    public enum PimActivityType
    {
        None = 0,
        ContactSync
    }

    public enum PimActivityResult
    {
        Success = 0,
        Error
    }

    /// <summary>
    /// One row of the sync history: an activity of a source over a number of items.
    /// </summary>
    public abstract class HistoryEntry
    {
        public long Id { get; set; }

        /// <summary>UTC time the activity ended.</summary>
        public DateTime EndedOn { get; set; }
        public bool HasErrors { get; set; }
        public int ItemsCount { get; set; }
    }

    public class MediaHistoryEntry : HistoryEntry
    {
        public MediaActivityType Type { get; set; }
        public MediaActivityResult Result { get; set; }
    }

    public class ContactHistoryEntry : HistoryEntry
    {
        public PimActivityType Type { get; set; }
        public PimActivityResult Result { get; set; }
    }

    public class CalendarHistoryEntry : HistoryEntry
    {
        public PimActivityType Type { get; set; }
        public PimActivityResult Result { get; set; }
    }
}
