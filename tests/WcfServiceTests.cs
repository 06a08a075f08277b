/*
 * Exercises each service operation end to end against the host that HostFixture starts; xUnit
 * shares that fixture across all tests of the class. Security-plugin tests recreate the local test
 * user and group before each call and read membership back through getent. Failure tests break a
 * dependency and restore it before asserting.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace AppStoreService.Tests
{
    /// <summary>
    /// Calls each operation over the endpoint of the running host, with the sample data of the client module stand-in
    /// </summary>
    public class WcfServiceTests : IClassFixture<HostFixture>
    {
        private const string SecurityPlugin = "896667bf-44d2-4d4d-aeb3-4ece60dfe264";
        private const string Notepad = "00000000-0000-0000-0000-00000000a001";
        private const string NotepadGroup = "am-tools-notepad-users";
        private readonly HostFixture host;

        public WcfServiceTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void TestFunction_AnswersThroughTheHostEndpoint()
        {
            Assert.Equal("your message is hi", host.Client.TestFunction("hi"));
        }

        [Fact]
        public void ResetPackageRegistry_RemovesOnlyThatPackagesTrackingKey()
        {
            // Two fresh package ids, each with a child key, so that only the one passed in should
            // disappear, subtree and all.
            var removed = $@"{HostFixture.SettingsKey}\Tracking\{Guid.NewGuid()}";
            var kept = $@"{HostFixture.SettingsKey}\Tracking\{Guid.NewGuid()}";
            Registry.LocalMachine.CreateSubKey(removed + @"\plugin").Dispose();
            Registry.LocalMachine.CreateSubKey(kept + @"\plugin").Dispose();

            host.Client.ResetPackageRegistry(new Guid(Path.GetFileName(removed)));

            Assert.Null(Registry.LocalMachine.OpenSubKey(removed));
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(kept));
        }

        [Fact]
        public void InvokePackagePlugin_ReturnsTheStatusThatThePluginWrote()
        {
            // A random plugin id still completes, because InvokeAMPackagePlugin writes Completed
            // whenever the package is in the cached environment.
            var result = Invoke(HostFixture.User, Notepad, Guid.NewGuid().ToString());

            Assert.Equal(PluginStatus.Completed, result.Status);
            Assert.Equal("", result.ErrorMessage);
        }

        [Fact]
        public void InvokePackagePlugin_SecurityPluginAddsTheUserToThePackagesPrimaryGroup()
        {
            Assert.Equal(PluginStatus.Completed, InvokeSecurityPlugin(Notepad).Status);
            // The group starts with no listed members, so exactly the user name means one add.
            Assert.Equal(HostFixture.User, Members(NotepadGroup));
        }

        [Fact]
        public void InvokePackagePlugin_SecurityPluginLeavesAMemberAsItIs()
        {
            // With -g the group becomes the user's primary group. IsMemberOf counts a matching gid
            // as membership without a listing, so nothing is added and the skip is logged.
            Assert.Equal(PluginStatus.Completed, InvokeSecurityPlugin(Notepad, "-g " + NotepadGroup).Status);
            Assert.Equal("", Members(NotepadGroup));
            Assert.Contains($"User '{HostFixture.User}' already in group '{NotepadGroup}'", HostFixture.EventLogText());
        }

        /// <summary>
        /// In the second case the package's group is never created, because the helper creates only
        /// the group passed in.
        /// </summary>
        [Theory]
        [InlineData("nosuchuser", Notepad, "User: 'nosuchuser' cannot be found")]
        [InlineData(HostFixture.User, "00000000-0000-0000-0000-00000000a003", "Group: 'am-calc-users' cannot be found")]
        public void InvokePackagePlugin_SecurityPluginReportsAnUnknownUserOrGroup(string userName, string package, string error)
        {
            var result = InvokeSecurityPlugin(package, userName: userName);

            Assert.Equal(PluginStatus.Error, result.Status);
            Assert.Equal(error, result.ErrorMessage);
        }

        /// <summary>
        /// The named group is created empty, so an empty member list afterwards shows that nobody
        /// was added.
        /// </summary>
        [Theory]
        [InlineData("00000000-0000-0000-0000-00000000c002", Notepad, NotepadGroup)]
        [InlineData(HostFixture.Collection, "00000000-0000-0000-0000-00000000a002", "am-paint-users")]
        public void InvokePackagePlugin_SecurityPluginAddsNobodyWhenDisabledForTheCollectionOrPackage(string collection, string package, string group)
        {
            Assert.Equal(PluginStatus.Completed, InvokeSecurityPlugin(package, group: group, collection: collection).Status);
            Assert.Equal("", Members(group));
        }

        [Fact]
        public void InvokePackagePlugin_FailureIsReturnedLoggedAndWrittenUntilTheNextCall()
        {
            var plugin = Guid.NewGuid().ToString();
            // Moving powershell.exe aside makes the plugin launch fail. It is moved back before
            // the assertions so that the later call can run it.
            var powershell = Path.Combine(System.Environment.GetEnvironmentVariable("windir"), "system32/windowspowershell/v1.0/powershell.exe");
            File.Move(powershell, powershell + ".off");
            var failed = Invoke(HostFixture.User, Notepad, plugin);
            File.Move(powershell + ".off", powershell);

            Assert.Equal(PluginStatus.Error, failed.Status);
            Assert.Contains("powershell.exe", failed.ErrorMessage);
            // The error must appear in the result and as ServiceError of the tracking key. A later
            // successful call with the same plugin id must clear it.
            Assert.Equal(failed.ErrorMessage, ServiceError(plugin));
            Assert.Contains(failed.ErrorMessage, HostFixture.EventLogText());
            Assert.Equal(PluginStatus.Completed, Invoke(HostFixture.User, Notepad, plugin).Status);
            Assert.Null(ServiceError(plugin));
        }

        [Fact]
        public void UpdateAmCache_CopiesTheDataFileIntoTheLocalCache()
        {
            var cached = Path.Combine(host.LocalPath, "Cache/CurrentCache", HostFixture.EnvironmentId + ".xml");
            File.Delete(cached);

            Assert.True(host.Client.UpdateAmCache());
            Assert.True(File.Exists(cached));
            Assert.Contains($"Updating amcache\nCopied {HostFixture.EnvironmentId}.xml", host.ConsoleText);
            Assert.Contains("Updating finished", HostFixture.EventLogText());
        }

        [Fact]
        public void UpdateAmCache_AnswersFalseAndLogsWhenTheDataFileIsMissing()
        {
            // DataPath is restored before asserting because the settings are shared with the other
            // tests.
            HostFixture.SetSetting("DataPath", "/missing-am-data");
            var updated = host.Client.UpdateAmCache();
            HostFixture.SetSetting("DataPath", HostFixture.DataPath);

            Assert.False(updated);
            Assert.Contains("/missing-am-data", HostFixture.EventLogText());
        }

        private PluginInvocationResult Invoke(string userName, string package, string plugin) => host.Client.InvokePackagePlugin(userName, new Guid(package), new Guid(plugin));

        /// <summary>
        /// Makes the test user (with useradd's options) and group anew, then calls the security plugin in the collection
        /// </summary>
        private PluginInvocationResult InvokeSecurityPlugin(string package, string userOptions = "", string group = NotepadGroup, string collection = HostFixture.Collection, string userName = HostFixture.User)
        {
            // Each call starts from no test user and an empty group, whatever an earlier test
            // left.
            HostFixture.RemoveAccounts();
            HostFixture.Run("groupadd", group);
            // The account is always named User, even when another userName is sent, which is how
            // the unknown-user case arises.
            HostFixture.Run("useradd", $"-M {userOptions} {HostFixture.User}");
            HostFixture.SetSetting("Collection", collection);
            return Invoke(userName, package, SecurityPlugin);
        }

        private static string ServiceError(string plugin)
        {
            using (var key = Registry.LocalMachine.OpenSubKey($@"{HostFixture.SettingsKey}\Tracking\{Notepad}\{plugin}"))
            {
                // Null when the value is absent. The key itself must exist, as it does once
                // Notepad's plugin has been invoked.
                return (string)key.GetValue("ServiceError");
            }
        }

        private static string Members(string group) => HostFixture.Run("getent", "group " + group).Trim().Split(':')[3];
    }
}
