using System.Threading.Tasks;
using SyraRex.DesktopAgent.Models;
using SyraRex.DesktopAgent.Services;
using Xunit;

namespace SyraRex.DesktopAgent.Tests
{
    public class EmployeeIdentificationTests
    {
        [Fact]
        public async Task FindsTheEmployeeByUsernameCodeOrCachedIdOnTheConfiguredServer()
        {
            // TempAppData redirects LocalApplicationData, so SaveConfig writes to a throwaway
            // folder instead of the real agent config.
            using var appData = new TempAppData();
            await using var host = await StubHost.StartAsync();
            LocalStorageService.SaveConfig(new LocalAgentConfig { ApiBaseUrl = host.Url });
            var api = new ApiService(LocalStorageService.LoadConfig().ApiBaseUrl);

            // MainWindow: the cached id first, then the Windows username; the switch dialog sends the typed code.
            var byUsername = await api.IdentifyEmployeeAsync("TEST.USER", null, 0);
            Assert.Equal(StubHost.EmployeeId, byUsername?.Id);
            Assert.Equal("T-201", byUsername?.EmployeeCode);
            // A typed code outranks the username and is matched without regard to case: "t-202"
            // with username test.user still finds employee 202.
            Assert.Equal(202, (await api.IdentifyEmployeeAsync("test.user", "t-202", 0))?.Id);
            // A cached id outranks the username: 202 wins over test.user, who is 201.
            Assert.Equal(202, (await api.IdentifyEmployeeAsync("test.user", null, 202))?.Id);
            // An unknown code gives null rather than falling back to the username.
            Assert.Null(await api.IdentifyEmployeeAsync("test.user", "NOBODY-1", 0));

            // Identifying an employee leaves the saved server URL as it was.
            Assert.Equal(host.Url, LocalStorageService.LoadConfig().ApiBaseUrl);
        }
    }
}
