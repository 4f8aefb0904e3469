/*
 * Checks how the tray icon model reacts to sync status messages. The first test runs a real manual
 * refresh over a file written into the synced folder. It captures status, tooltip, icon and
 * last-update text when the Completed message arrives. It then checks the balloons, the final
 * tooltip and the single report file written for the user. The second test broadcasts fault
 * statuses directly. Each is compared with its expected status text, icon and balloon text, and
 * with whether the balloon's callback asks for the history or the settings window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hardcodet.Wpf.TaskbarNotification;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Resources.Localization;
using VELNORA.Messaging;
using VELNORA.Operations;
using Xunit;
using Settings = VELNORA.Desktop.Properties.Settings;

namespace VELNORA.Tests.Jobs
{
    public class TrayStatusTests
    {
        [Fact]
        public void A_sync_drives_status_tooltip_icon_balloons_report_and_monitor_restart()
        {
            // A zone whose date differs from UTC's now: the last update is today only by its local date.
            Environment.SetEnvironmentVariable("TZ", DateTime.UtcNow.Hour < 12 ? "Etc/GMT+12" : "Etc/GMT-12");
            // ClearCachedData drops the cached local zone so the next read sees the zone just set
            // through TZ; for example at 13:00 UTC the zone is Etc/GMT-12, i.e. UTC+12, where it
            // is already 01:00 of the next day.
            TimeZoneInfo.ClearCachedData();
            using (var program = new ProgramContext())
            {
                var magic = OwnFolders.Use(program, false);
                program.SignIn();
                File.WriteAllText(Path.Combine(magic, "a.txt"), "hello");
                var tray = program.Container.Resolve<ShellNotifyIconViewModel>();
                Assert.True(OwnFolders.Until(() => tray.IsNetworkAvailable));
                var tooltips = new List<string>();
                // Every tooltip the tray publishes is kept so the per-file uploading line, which
                // is replaced by the end, can still be checked.
                tray.PropertyChanged += (s, e) => { if (e.PropertyName == "Tooltip") OwnFolders.Add(tooltips, tray.Tooltip); };
                string[] atEnd = null;
                program.Broker.Subscribe<SyncProcessStatusChanged>(this, (s, m) =>
                {
                    if (m.Status == SyncProcessStatus.Completed)
                    {
                        // Captured inside the Completed handler because a later start, shown by
                        // the third balloon, changes these values again.
                        atEnd = new[] { tray.CurrentSyncStatus, tray.Tooltip, tray.IconUri, LastUpdate(program) };
                    }
                });
                var balloons = program.Record<ShowBaloonMessage>();
                var statuses = program.Record<SyncProcessStatusChanged>();

                program.Container.Resolve<IOperationsService>().QueueOperation(new ManualRefreshOperation());

                // atEnd is indexed below, so the Completed message must have been handled by the
                // time this returns.
                OwnFolders.WaitForMonitorRefresh(statuses);
                // At completion the status text equals the last-update text and the icon is the
                // normal one.
                Assert.Equal(new[] { atEnd[3], Settings.Default.NotifyIconUri }, new[] { atEnd[0], atEnd[2] });
                Assert.StartsWith(Settings.Default.ApplicationName + "\r\n" + atEnd[0] + "\r\n" + NotificationIcon.RefreshDuration + ": ", atEnd[1]);
                // The format's {lb} placeholder is removed before formatting, and the expected
                // line ends with a.txt at 100.
                Assert.Contains(OwnFolders.Snapshot(tooltips), t => t.EndsWith("\r\n" + string.Format(NotificationIcon.UploadingProgressFormat.Replace("{lb}", ""), "a.txt", 100)));
                // Started and ended for the manual refresh, then started again for the sync the
                // monitor restart begins.
                Assert.Equal(new[] { NotificationIcon.SyncStartedLabel, NotificationIcon.SyncEndedLabel, NotificationIcon.SyncStartedLabel }, balloons.Select(b => b.MessageText).ToArray());
                Assert.All(balloons, b => Assert.Equal(BalloonIcon.Info, b.Icon));
                Assert.Equal(LastUpdate(program), tray.CurrentSyncStatus);
                Assert.Equal(Settings.Default.ApplicationName + "\r\n" + tray.CurrentSyncStatus, tray.Tooltip);
                var reports = Path.Combine(program.Folder, "data", "reports", "alice");
                // Exactly one report file is written in the folder for alice.
                Assert.True(OwnFolders.Until(() => Directory.Exists(reports) && Directory.GetFiles(reports).Length == 1));
                var report = File.ReadAllText(Directory.GetFiles(reports).Single());
                Assert.Contains("status=200", report);
                Assert.Contains("activity=file;UPLOADED;sent=1;received=0", report);
            }
        }

        private static string LastUpdate(ProgramContext program)
        {
            // Value throws when no sync has set LastUpdateTime; the time is shown in local time,
            // which is why the first test's zone matters.
            return string.Format(NotificationIcon.RefreshLastUpdateFormat, NotificationIcon.Today, program.Configuration.LastUpdateTime.Value.ToLocalTime());
        }

        // Faults as the sync reports them (the stand-in has no quota; the folders source is off so no monitor restart syncs); opening the history clears the warning.
        [Fact]
        public void Faults_set_status_warning_icons_and_balloons_that_open_history_or_settings()
        {
            using (var program = new ProgramContext())
            {
                program.SignIn();
                program.Configuration.OpenSourceConfiguration("file").SyncBehavior = SyncBehaviors.Disabled;
                var tray = program.Container.Resolve<ShellNotifyIconViewModel>();
                Assert.True(OwnFolders.Until(() => tray.IsNetworkAvailable));
                // A client quota fault puts the warning on the history icon; showing the history
                // view clears it and leaves the main icon normal.
                program.Broker.Broadcast(this, new SyncProcessStatusChanged(SyncProcessStatus.FaultedQuotaClientSide));
                Assert.Equal(Settings.Default.WarningIconUri, tray.HistoryIconUri);
                program.Broker.Broadcast(this, new ViewModelShown(program.Container.Resolve<HistoryViewModel>()));
                Assert.Equal(new[] { Settings.Default.NotifyIconUri, null }, new[] { tray.IconUri, tray.HistoryIconUri });
                var balloons = program.Record<ShowBaloonMessage>();
                var history = program.Record<ShowHistoryCommand>();
                var settings = program.Record<ShowSettingsCommand>();
                string warning = Settings.Default.NotifyIconWarningUri, normal = Settings.Default.NotifyIconUri, never = NotificationIcon.RefreshNeverSynched;
                var payment = WelcomeWizard.LoginPage_LoginPaymentRequiredErrorText.Replace("{cloudName}", Settings.Default.CloudName);
                var forbidden = LoginExtendedErrorMessages.LoginExtendedErrorMessage753;
                // Each case holds the status sent, expected status text, expected balloon text
                // (null for no balloon, empty for any text), expected icon, and true when the
                // balloon's callback asks for history or false when it asks for settings.
                var cases = new[]
                {
                    Tuple.Create(SyncProcessStatus.FaultedQuotaServerSide, never, NotificationIcon.ServerQuotaError, warning, true),
                    Tuple.Create(SyncProcessStatus.FaultedQuotaClientSide, never, NotificationIcon.ClientQuotaError, warning, true),
                    Tuple.Create(SyncProcessStatus.FaultedServerError, NotificationIcon.GenericSyncError, NotificationIcon.GenericSyncError, normal, true),
                    Tuple.Create(SyncProcessStatus.FaultedHTTP_407, NotificationIcon.ProxyCredentialsNotValidError, NotificationIcon.ProxyCredentialsNotValidError, warning, false),
                    Tuple.Create(SyncProcessStatus.FaultedPaymentRequired, payment, payment, warning, false),
                    Tuple.Create(SyncProcessStatus.FaultedLoginForbidden753, forbidden, forbidden, warning, false),
                    Tuple.Create(SyncProcessStatus.FaultedNetworkError, NotificationIcon.NetworkSyncError, (string)null, normal, false),
                    Tuple.Create(SyncProcessStatus.FaultedGetTokenAndRefreshCredentials, NotificationIcon.Disconnected, "", Settings.Default.NotifyIconLoggedOutUri, false),
                };

                foreach (var c in cases)
                {
                    // Started before each fault puts the tray back to one starting state; shown
                    // marks where this case's balloons begin.
                    program.Broker.Broadcast(this, new SyncProcessStatusChanged(SyncProcessStatus.Started));
                    var shown = balloons.Count;
                    program.Broker.Broadcast(this, new SyncProcessStatusChanged(c.Item1));

                    Assert.Equal(c.Item2, tray.CurrentSyncStatus);
                    Assert.Equal(c.Item4, tray.IconUri);
                    // SingleOrDefault throws if one fault raised more than one balloon.
                    var balloon = balloons.Skip(shown).SingleOrDefault();
                    Assert.Equal(c.Item3 == null, balloon == null);
                    if (balloon != null)
                    {
                        Assert.Equal(BalloonIcon.Warning, balloon.Icon);
                        Assert.True(c.Item3 == "" || c.Item3 == balloon.MessageText, c.Item1 + ": " + balloon.MessageText);
                        int h = history.Count, st = settings.Count;
                        balloon.Callback();
                        Assert.Equal(c.Item5 ? new[] { h + 1, st } : new[] { h, st + 1 }, new[] { history.Count, settings.Count });
                    }
                }

                // The last case, a failed token refresh, has signed the user out.
                Assert.False(program.Configuration.IsLoggedIn);
            }
        }
    }
}
