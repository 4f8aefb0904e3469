using System.IO;
using System.Linq;
using VELNORA.ComponentModel;
using VELNORA.Sapi.Constants;
using Xunit;

namespace VELNORA.Tests.Core
{
    public class ApplicationConfigurationTests
    {
        [Fact]
        public void Values_set_are_read_back_by_a_new_instance_from_the_file()
        {
            using (var folder = new TempFolder())
            {
                var configuration = new ApplicationConfiguration(folder.Path);
                Assert.True(configuration.Initialize());
                Assert.True(configuration.IsFirstRun);
                Assert.Equal(new[] { "file", "contact" }, configuration.Sources.ToArray());

                configuration.SetConnectionInfo("alice", "secret", "http://127.0.0.1:9999/");
                configuration.SetProxyInfo("proxy", "proxypwd");
                configuration.AuthenticationType = LoginType.Wassup;
                configuration.AccessToken = "token";
                configuration.IsLoggedIn = true;
                configuration.HasTcAccepted = true;
                configuration.UpgradeCompletedExitCode = 13;
                var folders = (IFileSystemSourceConfiguration)configuration.OpenSourceConfiguration("file");
                folders.OfflineFolderEnabled = "1";
                folders.AddNetworkMonitoredFolder(@"\\server\share", true, false);
                folders.SetError(SourceErrors.InaccessibleStorage);
                var contacts = (IPimSourceConfiguration)configuration.OpenSourceConfiguration("contact");
                contacts.SyncBehavior = SyncBehaviors.Active;
                contacts.FolderPath = @"\\Outlook\Contacts";
                contacts.GetOutlookMonitoredFolders().Single().IsEnabled = false;

                var reread = new ApplicationConfiguration(folder.Path);
                Assert.True(reread.Initialize());
                Assert.False(reread.IsFirstRun);
                Assert.True(reread.IsLoggedIn);
                Assert.Equal("alice", reread.Username);
                Assert.Equal("secret", reread.Password);
                Assert.Equal("http://127.0.0.1:9999/", reread.ServiceBaseUrl);
                Assert.Equal("proxy", reread.UsernameProxy);
                Assert.Equal(LoginType.Wassup, reread.AuthenticationType);
                Assert.Equal("token", reread.AccessToken);
                Assert.True(reread.HasTcAccepted);
                Assert.Equal(13, reread.UpgradeCompletedExitCode);
                Assert.Equal(configuration.DeviceId, reread.DeviceId);
                Assert.True(reread.IsFileSystemBased("file"));
                Assert.False(reread.IsFileSystemBased("contact"));
                var rereadFolders = (IFileSystemSourceConfiguration)reread.OpenSourceConfiguration("file");
                Assert.Equal("1", rereadFolders.OfflineFolderEnabled);
                Assert.Equal(@"\\server\share", rereadFolders.GetNetworkMonitoredFolders().Single().FullPath);
                Assert.Equal(reread.MagicFolderPath, rereadFolders.GetLocalMonitoredFolders().Single().FullPath);
                Assert.True(rereadFolders.HasError);
                Assert.Equal(SourceErrors.InaccessibleStorage, rereadFolders.LastError);
                var rereadContacts = (IPimSourceConfiguration)reread.OpenSourceConfiguration("contact");
                Assert.Equal(SyncBehaviors.Active, rereadContacts.SyncBehavior);
                Assert.False(rereadContacts.GetOutlookMonitoredFolders().Single().IsEnabled);

                reread.WipeSensibleUserData();
                var wiped = new ApplicationConfiguration(folder.Path);
                Assert.True(wiped.Initialize());
                Assert.False(wiped.IsLoggedIn);
                Assert.Equal("", wiped.Password);
                Assert.Equal("", wiped.AccessToken);
                Assert.Equal("alice", wiped.Username);
            }
        }

        [Fact]
        public void Initialize_reports_a_file_that_cannot_be_read()
        {
            using (var folder = new TempFolder())
            {
                File.WriteAllText(Path.Combine(folder.Path, "configuration.xml"), "<Configuration><IsLoggedIn>tru");

                Assert.False(new ApplicationConfiguration(folder.Path).Initialize());
            }
        }

        [Fact]
        public void Volatile_source_errors_are_kept_per_source_and_status()
        {
            var configuration = new ApplicationConfiguration(Path.GetTempPath());
            Assert.False(configuration.AreThereVolatileSourceErrors());

            configuration.AddVolatileSourceError("file", SourceErrors.VirusFound, "a.exe");
            configuration.AddVolatileSourceError("file", SourceErrors.ItemTooBig, 3);
            Assert.True(configuration.AreThereVolatileSourceErrors());
            Assert.True(configuration.ExistsSourceKeyOfVolatileSourceError("file"));
            Assert.False(configuration.ExistsSourceKeyOfVolatileSourceError("contact"));
            Assert.True(configuration.ExistsStatusKeyOfVolatileSourceError("file", SourceErrors.VirusFound));
            Assert.Equal("a.exe", configuration.GetValueOfVolatileSourceError("file", SourceErrors.VirusFound));
            Assert.Null(configuration.GetValueOfVolatileSourceError("file", SourceErrors.IllicitContentFound));

            configuration.RemoveStatusKeyOfVolatileSourceError("file", SourceErrors.VirusFound);
            Assert.False(configuration.ExistsStatusKeyOfVolatileSourceError("file", SourceErrors.VirusFound));
            Assert.True(configuration.ExistsSourceKeyOfVolatileSourceError("file"));

            configuration.ResetVolatileSourceErrors();
            Assert.False(configuration.AreThereVolatileSourceErrors());
        }
    }
}
