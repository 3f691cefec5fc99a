using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using SyraRex.DesktopAgent.Models;
using SyraRex.DesktopAgent.Services;
using SyraRexServer;
using Xunit;

// The tests point LocalApplicationData at temporary folders and start servers: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyraRex.DesktopAgent.Tests
{
    /// <summary>LocalApplicationData ($XDG_DATA_HOME on Linux, where it exists) in a temporary folder, never the real one.</summary>
    public sealed class TempAppData : IDisposable
    {
        /// <summary>
        /// Captured before anything is set, so Dispose can restore it; restoring null removes the
        /// variable again.
        /// </summary>
        private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        /// <summary>
        /// A new GUID per instance keeps runs from sharing a folder.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "syrarex-tests-" + Guid.NewGuid().ToString("N"));

        public TempAppData()
        {
            Directory.CreateDirectory(Folder);
            // Environment variables are process-wide, which is why test parallelization is
            // disabled.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            // Recursive delete also removes the config files the test wrote.
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>The server of stubs/ in-process on a free loopback port, seeded relative to the day the tests run.</summary>
    public sealed class StubHost : IAsyncDisposable
    {
        public const int EmployeeId = 201;
        /// <summary>
        /// Read once per run, so a run that crosses midnight keeps the dates it started with.
        /// </summary>
        public static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);
        /// <summary>
        /// (DayOfWeek + 6) % 7 counts days since Monday, and 7 more reach the Monday before. On a
        /// Wednesday: (3 + 6) % 7 = 2, so 9 days back.
        /// </summary>
        public static readonly DateOnly LastMonday = Today.AddDays(-(((int)Today.DayOfWeek + 6) % 7) - 7);

        private readonly WebApplication _app;

        public string Url { get; }

        private StubHost(WebApplication app, string url)
        {
            _app = app;
            Url = url;
        }

        public static async Task<StubHost> StartAsync()
        {
            // Tasks 11 and 12 give employee 201 allocations of 5 and 3 hours. Task 13 belongs to
            // 202, and the only punch is today's check-in.
            var seed = new Seed
            {
                Employees =
                {
                    new Employee { Id = EmployeeId, Name = "Test User", EmployeeCode = "T-201", Username = "test.user", Division = "SOLAR", StartDate = LastMonday },
                    new Employee { Id = 202, Name = "Other User", EmployeeCode = "T-202", Username = "other.user", StartDate = LastMonday }
                },
                Projects = { new Project { Id = 1, Code = "PRJ-1", Name = "Test Project" } },
                Tasks =
                {
                    new ProjectTask { Id = 11, ProjectId = 1, Title = "Layout", Stage = "Detailed", EmployeeId = EmployeeId, AllocatedHours = 5 },
                    new ProjectTask { Id = 12, ProjectId = 1, Title = "Sizing", Stage = "Basic", EmployeeId = EmployeeId, AllocatedHours = 3 },
                    new ProjectTask { Id = 13, ProjectId = 1, Title = "Review", Stage = "Basic", EmployeeId = 202, AllocatedHours = 8 }
                },
                Attendance = { new Punch { EmployeeId = EmployeeId, Date = Today, CheckIn = "09:00", Status = "Present" } }
            };
            // Port 0 lets the system choose a free port, so the real address is read from Urls
            // once the app has started.
            var app = StubServer.Build(seed, "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning");
            await app.StartAsync();
            return new StubHost(app, app.Urls.First());
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd");

        /// <summary>
        /// Monday to Friday of last week.
        /// </summary>
        public static IEnumerable<DateOnly> LastWeekWorkingDays() => Enumerable.Range(0, 5).Select(i => LastMonday.AddDays(i));

        public static TimesheetSubmissionPayload Day(DateOnly date, params TimesheetEntryPayload[] entries)
            => new TimesheetSubmissionPayload { EmployeeId = EmployeeId, WorkDate = Iso(date), Entries = entries.ToList() };

        /// <summary>
        /// FillAsync books 8 of these hours on each day, which is enough for a week lock to
        /// succeed.
        /// </summary>
        public static TimesheetEntryPayload General(double hours)
            => new TimesheetEntryPayload { TaskId = 9999907, ProjectCode = "INTERNAL", TaskTitle = "General", Hours = hours };

        public static async Task FillAsync(ApiService api, IEnumerable<DateOnly> days)
        {
            foreach (var d in days)
            {
                Assert.True((await api.SubmitTimesheetAsync(Day(d, General(8)))).success);
            }
        }
    }
}
