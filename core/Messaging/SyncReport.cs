using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using VELNORA.ComponentModel;

namespace VELNORA.Messaging
{
    /// <summary>
    /// The report of one sync run: what each source sent and received, and when.
    /// </summary>
    public class SyncReport
    {
        private readonly Dictionary<string, SourceReport> sourceReports = new Dictionary<string, SourceReport>();

        public SyncReport(IApplicationConfiguration configuration)
        {
            this.DeviceId = configuration.DeviceId;
        }

        public string DeviceId { get; private set; }
        public DateTime StartSyncTime { get; private set; }
        public DateTime EndSyncTime { get; private set; }
        public string Status { get; set; }
        public bool HasBeenDelivered { get; set; }

        public IDictionary<string, SourceReport> SourceReports
        {
            get { return this.sourceReports; }
        }

        /// <summary>
        /// One entry per source and activity type, in the order they were first reported.
        /// </summary>
        public IEnumerable<Activity> ListOfActivities
        {
            get
            {
                lock (this.sourceReports)
                {
                    return this.sourceReports.Values.SelectMany(s => s.GetActivities()).ToList();
                }
            }
        }

        public void SetStartTime()
        {
            this.StartSyncTime = DateTime.Now;
        }

        public void SetEndTime()
        {
            this.EndSyncTime = DateTime.Now;
        }

        /// <summary>
        /// The run's duration in milliseconds.
        /// </summary>
        public long GetDuration()
        {
            return (long)(this.EndSyncTime - this.StartSyncTime).TotalMilliseconds;
        }

        /// <summary>
        /// The text sent to the server: one "name=value" line per field, then one line per
        /// source and activity with its counts.
        /// </summary>
        public string FormatReport()
        {
            var sb = new StringBuilder();
            sb.AppendLine("deviceid=" + this.DeviceId);
            sb.AppendLine("status=" + this.Status);
            sb.AppendLine("starttime=" + this.StartSyncTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            sb.AppendLine("endtime=" + this.EndSyncTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            sb.AppendLine("duration=" + this.GetDuration().ToString(CultureInfo.InvariantCulture));
            foreach (var activity in this.ListOfActivities)
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "activity={0};{1};sent={2};received={3}", activity.Source, activity.ActivityType, activity.Sent, activity.Received));
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// The items one source reported during a run.
    /// </summary>
    public class SourceReport
    {
        private readonly List<ItemReport> items = new List<ItemReport>();

        public SourceReport(string sourceKey)
        {
            this.SourceKey = sourceKey;
        }

        public string SourceKey { get; private set; }

        public void addItemReport(ItemReport report)
        {
            lock (this.items)
            {
                this.items.Add(report);
            }
        }

        internal IEnumerable<Activity> GetActivities()
        {
            lock (this.items)
            {
                return this.items
                    .GroupBy(i => i.ActivityType)
                    .Select(g => new Activity(this.SourceKey, g.Key, g.Count(i => i.Direction == SyncDirection.Upload), g.Count(i => i.Direction == SyncDirection.Download)))
                    .ToList();
            }
        }
    }

    /// <summary>
    /// One item activity of a source.
    /// </summary>
    public class ItemReport
    {
        public ItemReport(string sourceKey)
        {
        }

        public SyncDirection Direction { get; private set; }
        public string ActivityType { get; private set; }

        public void populateItem(SyncDirection direction, string activityType)
        {
            this.Direction = direction;
            this.ActivityType = activityType;
        }
    }

    /// <summary>
    /// The counts of one activity type of one source: items sent to the server and received from it.
    /// </summary>
    public class Activity
    {
        public Activity(string source, string activityType, int sent, int received)
        {
            this.Source = source;
            this.ActivityType = activityType;
            this.Sent = sent;
            this.Received = received;
        }

        public string Source { get; private set; }
        public string ActivityType { get; private set; }
        public int Sent { get; private set; }
        public int Received { get; private set; }
    }
}
