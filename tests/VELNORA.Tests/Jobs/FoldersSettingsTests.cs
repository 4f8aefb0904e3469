/*
 * Drives the folders settings page for a signed-in program whose own folder comes from
 * OwnFolders.Use, with two extra monitored folders and one file on the service. Accepted changes
 * must be saved, broadcast once for the file source, and bring the service file down under
 * Offline. Rejected changes must leave everything as saved.
 */
using System.IO;
using System.Linq;
using Topics.Radical.ComponentModel;
using VELNORA.ComponentModel;
using VELNORA.Desktop.ComponentModel;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Presentation.Settings;
using VELNORA.Messaging;
using Xunit;

namespace VELNORA.Tests.Jobs
{
    public class FoldersSettingsTests
    {
        [Fact]
        public void Folders_page_removes_enables_and_switches_the_offline_folder_on_accept_and_undoes_on_reject()
        {
            using (var program = new ProgramContext())
            {
                var magic = OwnFolders.Use(program, false);
                var source = (IFileSystemSourceConfiguration)program.Configuration.OpenSourceConfiguration("file");
                var photos = Directory.CreateDirectory(Path.Combine(program.Folder, "Photos")).FullName;
                var music = Directory.CreateDirectory(Path.Combine(program.Folder, "Music")).FullName;
                source.AddLocalMonitoredFolder(photos, true, false);
                source.AddLocalMonitoredFolder(music, false, false);
                program.SignIn();
                OwnFolders.PutServiceItem(program, "Other/remote.txt", "from service");
                var alerts = program.Record<ShowOfflineFolderAlert>();
                var changes = program.Record<ServerSourceStatusChanged>();
                var statuses = program.Record<SyncProcessStatusChanged>();

                var page = Open(program);
                // The own folder is listed first and cannot be removed; Photos, second, can.
                Assert.Equal(new[] { "VELNORA", "Photos", "Music" }, page.MonitoredFolders.Select(g => g.Name).ToArray());
                page.SelectedMonitoredFolder = page.MonitoredFolders[0];
                Assert.False(page.CanRemoveFolder);
                page.SelectedMonitoredFolder = page.MonitoredFolders[1];
                Assert.True(page.CanRemoveFolder);
                page.RemoveFolder();
                page.MonitoredFolders.Single(g => g.Name == "Music").IsEnabled = true;
                page.OfflineFolderEnabled = true;
                // The alert raised by enabling the offline folder is answered with true.
                alerts.Single().ResultCallback(true);
                ((SettingsViewModel)page.Coordinator).Ok();

                // Photos is gone and Music stays, now enabled; OfflineFolderEnabled is stored as
                // the string 1.
                Assert.Equal(new[] { magic, music }, source.GetLocalMonitoredFolders().Select(f => f.FullPath).ToArray());
                Assert.True(source.GetLocalMonitoredFolders().All(f => f.IsEnabled));
                Assert.Equal("1", source.OfflineFolderEnabled);
                Assert.Equal("file", changes.Single().SourceKey);
                // The download runs in the background, so the check polls until the file appears
                // under Offline, keeping its service path.
                Assert.True(OwnFolders.Until(() => File.Exists(Path.Combine(magic, "Offline", "Other", "remote.txt"))));
                Assert.True(OwnFolders.Until(() => OwnFolders.Snapshot(statuses).Any(s => s.Status.IsEnded())));

                page = Open(program);
                page.SelectedMonitoredFolder = page.MonitoredFolders.Single(g => g.Name == "Music");
                page.RemoveFolder();
                page.OfflineFolderEnabled = false;
                // Last picks this round's alert; the first round's alert stays in the list.
                alerts.Last().ResultCallback(true);
                ((SettingsViewModel)page.Coordinator).Cancel();

                Assert.Equal(new[] { magic, music }, source.GetLocalMonitoredFolders().Select(f => f.FullPath).ToArray());
                Assert.Equal("1", source.OfflineFolderEnabled);
                // Cancel saves nothing, so no second status change is broadcast.
                Assert.Single(changes);
            }
        }

        /// <summary>
        /// Builds the page directly from container services, opens it inside a settings window and
        /// waits for its folders to load before returning it.
        /// </summary>
        private static FoldersSettings Open(ProgramContext program)
        {
            var c = program.Container;
            var page = new FoldersSettings(program.Configuration, program.Broker, c.Resolve<ISyncService>(), c.Resolve<IDispatcher>(), c.Resolve<IPushNotificationService>());
            new SettingsViewModel(program.Broker, new IUserSettings[] { page }).OnViewLoaded();
            Assert.True(OwnFolders.Until(() => !page.IsLoadingFolders));
            return page;
        }
    }
}
