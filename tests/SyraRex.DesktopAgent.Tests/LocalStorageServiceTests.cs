using System.IO;
using SyraRex.DesktopAgent;
using SyraRex.DesktopAgent.Models;
using SyraRex.DesktopAgent.Services;
using Xunit;

namespace SyraRex.DesktopAgent.Tests
{
    public class LocalStorageServiceTests
    {
        [Fact]
        public void SavedConfigComesBackOnLoad()
        {
            using var appData = new TempAppData();
            LocalStorageService.SaveConfig(new LocalAgentConfig
            {
                ApiBaseUrl = "http://127.0.0.1:5080",
                EmployeeId = 7,
                EmployeeCode = "EMP007",
                FloaterOpacity = 0.75
            });

            var loaded = LocalStorageService.LoadConfig();

            // The config file sits under SyraRex/Agent inside LocalApplicationData, which
            // TempAppData points at its own folder.
            Assert.True(File.Exists(Path.Combine(appData.Folder, "SyraRex", "Agent", "config.json")));
            Assert.Equal("http://127.0.0.1:5080", loaded.ApiBaseUrl);
            Assert.Equal(7, loaded.EmployeeId);
            Assert.Equal("EMP007", loaded.EmployeeCode);
            Assert.Equal(0.75, loaded.FloaterOpacity);
        }

        [Fact]
        public void MissingOrBrokenFileGivesTheDefaultConfig()
        {
            using var appData = new TempAppData();
            // With no config file at all, LoadConfig returns defaults instead of failing.
            Assert.Equal(AppConfig.DefaultBaseUrl, LocalStorageService.LoadConfig().ApiBaseUrl);

            var path = Path.Combine(appData.Folder, "SyraRex", "Agent", "config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Unparsable JSON must not throw either; it gives the same defaults, with EmployeeId
            // 0.
            File.WriteAllText(path, "{ not json");

            var loaded = LocalStorageService.LoadConfig();
            Assert.Equal(AppConfig.DefaultBaseUrl, loaded.ApiBaseUrl);
            Assert.Equal(0, loaded.EmployeeId);
        }
    }
}
