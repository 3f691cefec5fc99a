using System;
using System.IO;
using SyraRex.DesktopAgent;
using SyraRex.DesktopAgent.Models;
using SyraRex.DesktopAgent.Services;
using Xunit;

namespace SyraRex.DesktopAgent.Tests
{
    public class LocalStorageServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "syrarex-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public LocalStorageServiceTests()
        {
            // LocalApplicationData is $XDG_DATA_HOME on Linux, where it exists: never the real one.
            Directory.CreateDirectory(_folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void SavedConfigComesBackOnLoad()
        {
            LocalStorageService.SaveConfig(new LocalAgentConfig
            {
                ApiBaseUrl = "http://127.0.0.1:5080",
                EmployeeId = 7,
                EmployeeCode = "EMP007",
                FloaterOpacity = 0.75
            });

            var loaded = LocalStorageService.LoadConfig();

            Assert.True(File.Exists(Path.Combine(_folder, "SyraRex", "Agent", "config.json")));
            Assert.Equal("http://127.0.0.1:5080", loaded.ApiBaseUrl);
            Assert.Equal(7, loaded.EmployeeId);
            Assert.Equal("EMP007", loaded.EmployeeCode);
            Assert.Equal(0.75, loaded.FloaterOpacity);
        }

        [Fact]
        public void MissingOrBrokenFileGivesTheDefaultConfig()
        {
            Assert.Equal(AppConfig.DefaultBaseUrl, LocalStorageService.LoadConfig().ApiBaseUrl);

            var path = Path.Combine(_folder, "SyraRex", "Agent", "config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "{ not json");

            var loaded = LocalStorageService.LoadConfig();
            Assert.Equal(AppConfig.DefaultBaseUrl, loaded.ApiBaseUrl);
            Assert.Equal(0, loaded.EmployeeId);
        }
    }
}
