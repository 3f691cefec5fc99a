/*
 * Checks that ApiService reports a server nobody is listening on as a null status and as a failed
 * save with the network error.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SyraRex.DesktopAgent.Services;
using Xunit;

namespace SyraRex.DesktopAgent.Tests
{
    public class UnreachableServerTests
    {
        [Fact]
        public async Task StatusIsNullAndASaveFailsWithTheNetworkError()
        {
            // Binding port 0 gets a free port from the OS, and stopping the listener at once
            // leaves nothing listening on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var api = new ApiService($"http://127.0.0.1:{port}");

            // The failed status call gives null rather than throwing.
            Assert.Null(await api.CheckTimesheetStatusAsync(StubHost.EmployeeId, null, null));
            var (success, message) = await api.SubmitTimesheetAsync(StubHost.Day(StubHost.Today, StubHost.General(8)));
            Assert.False(success);
            // Only the prefix is checked, since the rest of the text is the OS error.
            Assert.StartsWith("Network connection error: ", message);
        }
    }
}
