using System.Threading.Tasks;
using SyraRex.DesktopAgent.Models;
using SyraRex.DesktopAgent.Services;
using Xunit;

namespace SyraRex.DesktopAgent.Tests
{
    public class ShutdownJobsTests
    {
        [Fact]
        public async Task TodaysExemptionIsReportedUntilRevokedAndCannotBeRevokedTwice()
        {
            await using var host = await StubHost.StartAsync();
            var api = new ApiService(host.Url);
            // The same request is used for the request and both revokes, so every call targets one
            // employee, machine and user.
            var request = new ShutdownExemptionRequest { EmployeeId = StubHost.EmployeeId, MachineName = "WS-01", Username = "test.user", Reason = "Rendering overnight", RequestedVia = "agent_ui" };

            Assert.True((await api.RequestShutdownExemptionAsync(request)).success);
            var policy = await api.GetShutdownPolicyAsync(StubHost.EmployeeId, "WS-01", "test.user");
            Assert.True(policy!.IsExempt);
            Assert.Equal("Rendering overnight", policy.ExemptionReason);
            // The exemption is dated today in yyyy-MM-dd form.
            Assert.Equal(StubHost.Iso(StubHost.Today), policy.ExemptionDate);
            // Exemptions are per machine: the same employee and user on WS-02 are not exempt.
            Assert.False((await api.GetShutdownPolicyAsync(StubHost.EmployeeId, "WS-02", "test.user"))!.IsExempt);

            Assert.True((await api.RevokeShutdownExemptionAsync(request)).success);
            Assert.False((await api.GetShutdownPolicyAsync(StubHost.EmployeeId, "WS-01", "test.user"))!.IsExempt);

            // Nothing is left to revoke, so the second revoke fails with a message naming the
            // machine.
            var (success, message) = await api.RevokeShutdownExemptionAsync(request);
            Assert.False(success);
            Assert.Contains("WS-01", message);
        }

        [Fact]
        public async Task ShutdownEventIsAccepted()
        {
            await using var host = await StubHost.StartAsync();
            var api = new ApiService(host.Url);

            // Only acceptance is checked; nothing reads the event back.
            Assert.True(await api.LogShutdownEventAsync(new ShutdownEventLogRequest
            {
                EmployeeId = StubHost.EmployeeId, MachineName = "WS-01", Username = "test.user",
                EventType = "idle_warning", IdleDurationMinutes = 61, Details = "Warning countdown shown (300s)"
            }));
        }
    }
}
