/*
 * Checks that ApplicationConfiguration keeps its settings in the folder it is given. Values set on
 * one instance are read back by new instances on the same folder. A wipe clears the login state
 * and password but keeps the username. Initialize returns false for a truncated file.
 */
using System.IO;
using VELNORA.ComponentModel;
using Xunit;

namespace VELNORA.Tests.Core
{
    public class ApplicationConfigurationTests
    {
        [Fact]
        public void A_saved_value_is_read_back_by_a_new_instance_and_the_wipe_keeps_only_the_username()
        {
            using (var folder = new TempFolder())
            {
                var configuration = new ApplicationConfiguration(folder.Path);
                Assert.True(configuration.Initialize());
                Assert.True(configuration.IsFirstRun);

                configuration.SetConnectionInfo("alice", "secret", "http://127.0.0.1:9999/");
                configuration.IsLoggedIn = true;

                // A second instance on the same folder has to get its values from disk, not from
                // the first object's memory.
                var reread = new ApplicationConfiguration(folder.Path);
                Assert.True(reread.Initialize());
                Assert.False(reread.IsFirstRun);
                Assert.Equal("secret", reread.Password);

                reread.WipeSensibleUserData();
                var wiped = new ApplicationConfiguration(folder.Path);
                Assert.True(wiped.Initialize());
                Assert.False(wiped.IsLoggedIn);
                Assert.Equal("", wiped.Password);
                Assert.Equal("alice", wiped.Username);
            }
        }

        [Fact]
        public void Initialize_reports_a_file_that_cannot_be_read()
        {
            using (var folder = new TempFolder())
            {
                // The element is cut off mid-value, so the file is not well-formed XML.
                File.WriteAllText(Path.Combine(folder.Path, "configuration.xml"), "<Configuration><IsLoggedIn>tru");

                Assert.False(new ApplicationConfiguration(folder.Path).Initialize());
            }
        }
    }
}
