/*
 * xUnit tests that check settings persistence, how the proxy is built from saved values, log
 * purging and moving a config file into the data folder. xUnit builds a new instance for each
 * test, so the constructor snapshots the config file before every test and Dispose writes it back
 * afterwards. Calling TestEnvironment.Init first runs its static constructor, which points
 * XDG_DATA_HOME at a temporary folder before any settings path is read.
 */
using PELDERIX.PrintAgent3.Common;
using System;
using System.IO;
using System.Net;
using Xunit;

namespace PELDERIX.ServerConnection.Tests
{
    /// <summary>
    /// Puts the settings back afterwards: the agent that AgentTests starts uses them.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        private readonly string saved;

        public SettingsTests()
        {
            TestEnvironment.Init();
            Settings.CreateAndInitConfig();
            // ReadAllText throws if the file is missing, so this read must come after
            // initialization.
            saved = File.ReadAllText(FileHelper.ConfigFile);
        }

        public void Dispose()
        {
            File.WriteAllText(FileHelper.ConfigFile, saved);
            // Reloading makes the in-memory settings match the restored file again.
            Settings.CreateAndInitConfig();
        }

        [Fact]
        public void SavedProxyIsReadBackByAFreshStart()
        {
            // This guard stops the test from overwriting a real agent's settings if the data
            // folder was not redirected.
            Assert.StartsWith(TestEnvironment.DataHome, FileHelper.DataFolder);
            Settings.SaveProxy(true, "proxy.local", "3128", true, "agent", "secret", "office");

            // Clearing the cached setting makes the next call re-read the saved file, as a fresh
            // start would.
            ConfigFileHelper.LocalSetting = null;
            Settings.CreateAndInitConfig();

            var settings = Settings.LocalSetting;
            Assert.True(settings.HasProxy);
            Assert.True(settings.ProxyUseAuthentication);
            Assert.Equal(new[] { "proxy.local", "3128", "agent", "secret", "office" },
                new[] { settings.ProxyServer, settings.ProxyPort, settings.ProxyUsername, settings.ProxyPassword, settings.ProxyDomain });
            Assert.Equal(Environment.MachineName, settings.AgentName);
        }

        [Fact]
        public void ProxyFollowsTheSavedSettings()
        {
            Settings.SaveProxy(false, "", "", false, "", "", "");
            Assert.Null(NetworkHelper.Proxy);

            Settings.SaveProxy(true, "proxy.local", "", true, "agent", "secret", "office");
            var proxy = (WebProxy)NetworkHelper.Proxy;
            Assert.Equal(new Uri("http://proxy.local:80"), proxy.Address);
            var credential = (NetworkCredential)proxy.Credentials;
            Assert.Equal("office\\agent", credential.Domain + "\\" + credential.UserName);

            // With authentication off, the default network credentials are expected even though a
            // username is given.
            Settings.SaveProxy(true, "http://127.0.0.1", "8080", false, "agent", "secret", "office");
            proxy = (WebProxy)NetworkHelper.Proxy;
            Assert.Equal(new Uri("http://127.0.0.1:8080"), proxy.Address);
            Assert.Same(CredentialCache.DefaultNetworkCredentials, proxy.Credentials);
        }

        [Fact]
        public void StartPurgesOldLogsAndMovesAConfigFromBesideTheExe()
        {
            string logs = Path.Combine(FileHelper.DataFolder, "logs");
            Directory.CreateDirectory(logs);
            string oldLog = Path.Combine(logs, "old.log"), newLog = Path.Combine(logs, "new.log");
            File.WriteAllText(oldLog, "");
            // The file is dated 31 days back, so the purge should remove it and keep the file just
            // written.
            File.SetLastWriteTimeUtc(oldLog, DateTime.UtcNow.AddDays(-31));
            File.WriteAllText(newLog, "");
            FileHelper.PurgeOldFiles();
            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(newLog));

            string besideExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileHelper.ConfigFileName);
            File.WriteAllText(besideExe, "{ \"AgentName\": \"moved\" }");
            FileHelper.MoveConfigToNewLocation();
            // The file beside the exe is expected to stay while a config already exists in the
            // data folder.
            Assert.True(File.Exists(besideExe));

            File.Delete(FileHelper.ConfigFile);
            FileHelper.MoveConfigToNewLocation();
            Assert.False(File.Exists(besideExe));
            Settings.CreateAndInitConfig();
            Assert.Equal("moved", Settings.LocalSetting.AgentName);
        }
    }
}
