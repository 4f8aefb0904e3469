/*
 * Checks that SyncReport counts a downloaded item as received, on a separate line for each source
 * and activity. An upload on the same source leaves the download line's sent count at zero.
 */
using System.IO;
using VELNORA.ComponentModel;
using VELNORA.Messaging;
using Xunit;

namespace VELNORA.Tests.Core
{
    public class SyncReportTests
    {
        [Fact]
        public void Downloads_count_as_received_per_source_and_activity()
        {
            var report = new SyncReport(new ApplicationConfiguration(Path.GetTempPath()));
            report.SetStartTime();
            AddItem(report, "file", SyncDirection.Upload, "UPLOADED");
            AddItem(report, "file", SyncDirection.Download, "DOWNLOADED");
            AddItem(report, "contact", SyncDirection.Download, "DOWNLOADED");
            report.SetEndTime();

            // FormatReport is called only after both the start and end times are set.
            var text = report.FormatReport();
            Assert.Contains("activity=file;DOWNLOADED;sent=0;received=1", text);
            Assert.Contains("activity=contact;DOWNLOADED;sent=0;received=1", text);
        }

        /// <summary>
        /// Creates the source entry the first time a key is used and reuses it afterwards, so both
        /// file items land under one SourceReport.
        /// </summary>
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
