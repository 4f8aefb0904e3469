/*
 * Tests the troubleshooting model's log gathering and sending. The first test writes sync and push
 * log files into the current directory and a line to the default trace source. It checks that
 * PrepareLogFile puts each section header before its content in a fixed order, then sends the logs
 * and opens the stored zip. The second test sends once while signed out and once against a stopped
 * server. Both wait on SendLogStatusChanged messages because the upload result arrives after
 * SendLogs has returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using Topics.Radical.Diagnostics;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Presentation;
using VELNORA.Helpers;
using VELNORA.Messaging;
using Xunit;
using Texts = VELNORA.Desktop.Resources.Localization.Troubleshooting;

namespace VELNORA.Tests.Jobs
{
    public class TroubleshootingTests
    {
        // Headers then sync, push, client logs; send zips and uploads them, closes the window, stores the result.
        [Fact]
        public void Send_logs_uploads_the_zipped_headers_and_logs_and_stores_the_result()
        {
            using (var program = new ProgramContext())
            {
                program.SignIn();
                Assert.Contains(typeof(ShowTroubleshootingCommand), DialogTests.HandledMessages(program));
                File.WriteAllText(Path.Combine(FileSystem.GetCurrentDirectory(), "sync.log"), "sync line");
                File.WriteAllText(Path.Combine(FileSystem.GetCurrentDirectory(), "push.log"), "push line");
                Tracing.GetDefaultSource().Information("client line");
                var vm = program.Container.Resolve<TroubleshootingViewModel>();

                var text = vm.PrepareLogFile();
                // Takes each marker's first position; a -1 means a missing marker, and an array
                // equal to its sorted self means they appear in this order.
                var order = new[] { "APPLICATION CONFIGURATION", "SERVER CONFIGURATION", "SYNC LOG", "sync line", "PUSH LOG", "push line", "CLIENT LOG", "client line" }
                    .Select(s => text.IndexOf(s, StringComparison.Ordinal)).ToArray();
                Assert.DoesNotContain(-1, order);
                Assert.Equal(order.OrderBy(i => i), order);

                var sent = program.Record<SendLogStatusChanged>();
                var closed = program.Record<CloseViewRequest>();
                vm.SendLogs();
                // The window asks to close at once, before the upload result arrives.
                Assert.Same(vm, closed.Single().ViewOwner);
                Assert.True(SpinWait.SpinUntil(() => sent.Count > 0, 20000));
                Assert.Equal(Texts.SendLogButtonText, sent.Single().Label);
                Assert.True(program.Configuration.LastSendLogSuccessfull);
                Assert.False(string.IsNullOrEmpty(program.Configuration.LastSendLogDate));
                Assert.False(program.Container.Resolve<ILogSenderService>().IsSendingLog);

                // Exactly one zip is stored under data/logs, searched in all subfolders.
                var stored = Directory.GetFiles(Path.Combine(program.Folder, "data", "logs"), "*.zip", SearchOption.AllDirectories).Single();
                using (var zip = ZipFile.Read(stored))
                using (var reader = new StreamReader(zip[VELNORA.Desktop.Properties.Settings.Default.HeaderLogFileName].OpenReader()))
                {
                    var zipped = reader.ReadToEnd();
                    Assert.Contains("SERVER CONFIGURATION", zipped);
                    Assert.Contains("push line", zipped);
                }
            }
        }

        // A refused (401, signed out) and an unanswered (server down) upload: stored as failed, sender freed, still reported.
        [Fact]
        public void A_refused_or_unanswered_upload_is_stored_as_failed_and_still_reported()
        {
            using (var program = new ProgramContext())
            {
                var sent = program.Record<SendLogStatusChanged>();
                var vm = program.Container.Resolve<TroubleshootingViewModel>();
                foreach (var down in new[] { false, true })
                {
                    if (down)
                    {
                        program.Server.Stop();
                    }

                    // Set to success and no date so the assertions below show that this send wrote
                    // both.
                    program.Configuration.LastSendLogSuccessfull = true;
                    program.Configuration.LastSendLogDate = null;
                    vm.SendLogs();
                    // sent keeps growing across the two passes, so the second pass waits for a
                    // second message.
                    Assert.True(SpinWait.SpinUntil(() => sent.Count == (down ? 2 : 1), 20000));
                    Assert.False(program.Configuration.LastSendLogSuccessfull);
                    Assert.False(string.IsNullOrEmpty(program.Configuration.LastSendLogDate));
                    Assert.False(program.Container.Resolve<ILogSenderService>().IsSendingLog);
                }
            }
        }
    }
}
