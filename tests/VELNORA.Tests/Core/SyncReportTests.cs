using System;
using System.IO;
using System.Linq;
using VELNORA.ComponentModel;
using VELNORA.Messaging;
using Xunit;

namespace VELNORA.Tests.Core
{
    public class SyncReportTests
    {
        [Fact]
        public void FormatReport_counts_items_per_source_and_activity()
        {
            var configuration = new ApplicationConfiguration(Path.GetTempPath());
            var report = new SyncReport(configuration);
            report.SetStartTime();
            report.Status = "200";
            AddItem(report, "file", SyncDirection.Upload, "UPLOADED");
            AddItem(report, "file", SyncDirection.Upload, "UPLOADED");
            AddItem(report, "file", SyncDirection.Download, "DOWNLOADED");
            AddItem(report, "contact", SyncDirection.Download, "UPDATED");
            report.SetEndTime();

            var activities = report.ListOfActivities.ToList();
            var uploaded = activities.Single(a => a.Source == "file" && a.ActivityType == "UPLOADED");
            Assert.Equal(2, uploaded.Sent);
            Assert.Equal(0, uploaded.Received);
            Assert.Equal(1, activities.Single(a => a.Source == "contact").Received);

            var text = report.FormatReport();
            Assert.Contains("deviceid=" + configuration.DeviceId, text);
            Assert.Contains("status=200", text);
            Assert.Contains("duration=" + report.GetDuration(), text);
            Assert.Contains("starttime=" + report.StartSyncTime.ToUniversalTime().ToString("o"), text);
            Assert.Contains("activity=file;UPLOADED;sent=2;received=0", text);
            Assert.Contains("activity=file;DOWNLOADED;sent=0;received=1", text);
            Assert.Contains("activity=contact;UPDATED;sent=0;received=1", text);
        }

        private static void AddItem(SyncReport report, string sourceKey, SyncDirection direction, string activityType)
        {
            SourceReport source;
            if (!report.SourceReports.TryGetValue(sourceKey, out source))
            {
                source = new SourceReport(sourceKey);
                report.SourceReports[sourceKey] = source;
            }

            var item = new ItemReport(sourceKey);
            item.populateItem(direction, activityType);
            source.addItemReport(item);
        }
    }
}
