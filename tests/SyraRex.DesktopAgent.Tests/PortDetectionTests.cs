using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SyraRex.DesktopAgent.Services;
using Xunit;

namespace SyraRex.DesktopAgent.Tests
{
    public class PortDetectionTests
    {
        [Fact]
        public async Task FindsTheServerPortOfAHostEnteredWithoutScheme()
        {
            // A server on one of the ports that DetectPortAsync scans.
            var app = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:8800", "--Logging:LogLevel:Default=Warning" });
            app.MapGet("/health", () => Results.Ok());
            await app.StartAsync();
            try
            {
                // The host has no scheme; the URL that comes back has one.
                var (url, success) = await new ApiService().DetectPortAsync("127.0.0.1");
                Assert.True(success);
                // Only the prefix is checked, so the test passes on any scanned port that answers.
                Assert.StartsWith("http://127.0.0.1:", url);
            }
            finally
            {
                await app.StopAsync();
                await app.DisposeAsync();
            }
        }
    }
}
