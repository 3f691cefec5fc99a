/*
 * Drives ApiService's timesheet calls end to end against a stub host that each test starts for
 * itself and disposes when it ends. Each test runs its calls in order: submit entries, reread the
 * status or the day's tasks, lock the week, then check that later reads and writes show the lock.
 * Dates are built from last week's Monday and sent as ISO strings.
 */
using System.Linq;
using System.Threading.Tasks;
using SyraRex.DesktopAgent.Models;
using SyraRex.DesktopAgent.Services;
using Xunit;
using static SyraRex.DesktopAgent.Tests.StubHost;

namespace SyraRex.DesktopAgent.Tests
{
    public class TimesheetJobsTests
    {
        [Fact]
        public async Task ComplianceCheckListsUnfilledDaysUntilTheyAreFilledAndLastWeekIsLocked()
        {
            await using var host = await StartAsync();
            var api = new ApiService(host.Url);

            // With no date arguments, the check picks its own target: the first unfilled day,
            // which is last Monday here.
            var status = await api.CheckTimesheetStatusAsync(EmployeeId, null, null);
            Assert.NotNull(status);
            Assert.False(status!.IsAccounted);
            Assert.Equal(Iso(LastMonday), status.TargetDate);
            // The missing list can run past last week, so only its first five entries are matched,
            // in order, against last week's working days.
            Assert.Equal(LastWeekWorkingDays().Select(Iso), status.MissingDays.Take(5).Select(d => d.Date));
            Assert.Equal(status.MissingDays.Count, status.MissingDaysCount);
            // The returned attendance has a check-in but shows the "--:--" placeholder for
            // check-out.
            Assert.Equal("09:00", status.TodayAttendance?.DisplayCheckIn);
            Assert.Equal("--:--", status.TodayAttendance?.DisplayCheckOut);

            // The missing dates come back as strings and are parsed back to DateOnly so the same
            // days can be filled.
            await FillAsync(api, status.MissingDays.Select(d => System.DateOnly.Parse(d.Date)));
            status = await api.CheckTimesheetStatusAsync(EmployeeId, null, null);
            Assert.Equal(0, status!.MissingDaysCount);
            // Once every day is filled the week waits for a lock, and it is still not counted as
            // accounted until the lock is done.
            Assert.True(status.IsWeekLockPending);
            Assert.Equal(Iso(LastMonday.AddDays(6)), status.PrevWeekEnd);
            Assert.Equal(40, status.PrevWeekLogged);
            Assert.False(status.IsAccounted);

            // The lock's end date is the PrevWeekEnd the status reported, which is Sunday (Monday
            // plus 6).
            Assert.True((await api.LockWeekAsync(new WeekLockPayload { EmployeeId = EmployeeId, StartDate = Iso(LastMonday), EndDate = status.PrevWeekEnd })).success);
            Assert.True((await api.CheckTimesheetStatusAsync(EmployeeId, null, null))!.IsAccounted);
        }

        [Fact]
        public async Task DayTasksShowAllocationsThenTheSavedHoursAndUnlistedEntry()
        {
            await using var host = await StartAsync();
            var api = new ApiService(host.Url);
            var day = Iso(LastMonday);

            var before = await api.GetUnfilledTasksAsync(EmployeeId, day);
            // Tuples are compared in order, so tasks 11 and 12 must come back in that order with 5
            // and 3 hours allocated and nothing logged.
            Assert.Equal(new[] { (11, 5.0, 0.0), (12, 3.0, 0.0) }, before!.Tasks.Select(t => (t.TaskId, t.AllocatedHours, t.LoggedHours)));
            // Task 13 can be picked but has no allocation.
            Assert.Contains(before.AvailableTasks, t => t.TaskId == 13 && !t.IsAllocated);
            Assert.Equal("SOLAR", before.DefaultDivision);

            // The unlisted entry has no TaskId and is known only by project code, title and the
            // other-project flag.
            var unlisted = new TimesheetEntryPayload { ProjectCode = "XP-9", TaskTitle = "B01 • Layout", IsOtherProject = true, Hours = 2 };
            // Task 11 gets 6 hours against its 5 allocated, so the entry carries a reason.
            await api.SubmitTimesheetAsync(Day(LastMonday, new TimesheetEntryPayload { TaskId = 11, ProjectId = 1, Hours = 6, Reason = "Underestimation of time" }, unlisted));

            var after = await api.GetUnfilledTasksAsync(EmployeeId, day);
            var task = after!.Tasks.Single(t => t.TaskId == 11);
            Assert.Equal(6, task.LoggedHours);
            Assert.Equal("Underestimation of time", task.Reason);
            // The unlisted entry comes back as a task row of its own on the next load.
            Assert.Contains(after.Tasks, t => t.ProjectCode == "XP-9" && t.TaskTitle == "B01 • Layout" && t.LoggedHours == 2 && t.IsOtherProject);
        }

        [Fact]
        public async Task SavingADayNamesItAndALockedDayIsRefused()
        {
            await using var host = await StartAsync();
            var api = new ApiService(host.Url);
            var day = Iso(LastMonday);

            var (success, message) = await api.SubmitTimesheetAsync(Day(LastMonday, General(8)));
            Assert.True(success);
            Assert.Contains(day, message);

            // The other four working days are filled first, because a week with a short day cannot
            // be locked.
            await FillAsync(api, LastWeekWorkingDays().Skip(1));
            Assert.True((await api.LockWeekAsync(new WeekLockPayload { EmployeeId = EmployeeId, StartDate = day, EndDate = Iso(LastMonday.AddDays(6)) })).success);

            (success, message) = await api.SubmitTimesheetAsync(Day(LastMonday, General(1)));
            // Once the date is locked, saving to it fails, and the message names the date and the
            // lock.
            Assert.False(success);
            Assert.Contains(day, message);
            Assert.Contains("locked", message);
        }

        [Fact]
        public async Task MarkingADayAsLeaveTakesItOffTheMissingList()
        {
            await using var host = await StartAsync();
            var api = new ApiService(host.Url);

            // MainWindow's "Mark as Leave" payload.
            var leave = Day(LastMonday, new TimesheetEntryPayload { TaskId = 9999993, Hours = 8.0, Reason = "Leave / Time Off", Description = "Leave / Time Off" });
            // The leave flag and early-leave reason are set on the day payload, not on the entry.
            leave.IsLeave = true;
            leave.EarlyLeaveReason = "On Approved Leave";
            Assert.True((await api.SubmitTimesheetAsync(leave)).success);

            var status = await api.CheckTimesheetStatusAsync(EmployeeId, Iso(LastMonday), null);
            Assert.DoesNotContain(status!.MissingDays, d => d.Date == Iso(LastMonday));
            // With Monday covered by leave, the target moves on to Tuesday.
            Assert.Equal(Iso(LastMonday.AddDays(1)), status.TargetDate);
            // The 8 leave hours count as general time, not project time.
            Assert.Equal(8, status.WeeklyUtilization?.GeneralHours);
            Assert.Equal(0, status.WeeklyUtilization?.ProjectHours);
        }

        [Fact]
        public async Task LockingAWeekIsRefusedWhileADayIsShortThenLocksItsDates()
        {
            await using var host = await StartAsync();
            var api = new ApiService(host.Url);
            var week = new WeekLockPayload { EmployeeId = EmployeeId, StartDate = Iso(LastMonday), EndDate = Iso(LastMonday.AddDays(6)) };

            // Every working day but Wednesday (Monday plus 2) gets filled.
            await FillAsync(api, LastWeekWorkingDays().Where(d => d != LastMonday.AddDays(2)));
            await api.SubmitTimesheetAsync(Day(LastMonday.AddDays(2), General(5)));
            var (success, message) = await api.LockWeekAsync(week);
            Assert.False(success);
            // The refusal lists each short day with its hours, e.g. Wednesday followed by "(5.0",
            // and leaves out days that are full, such as Tuesday.
            Assert.Contains(Iso(LastMonday.AddDays(2)) + " (5.0", message);
            Assert.DoesNotContain(Iso(LastMonday.AddDays(1)), message);

            // Saving Wednesday again with 8 hours is enough for the lock to go through.
            await api.SubmitTimesheetAsync(Day(LastMonday.AddDays(2), General(8)));
            Assert.True((await api.LockWeekAsync(week)).success);

            var status = await api.CheckTimesheetStatusAsync(EmployeeId, Iso(LastMonday), null);
            // The lock covers all seven dates from Monday to Sunday, weekend included, in order.
            Assert.Equal(Enumerable.Range(0, 7).Select(i => Iso(LastMonday.AddDays(i))), status!.LockedDates);
            Assert.True(status.IsDateLocked);
            // The task load for a locked day also reports the lock.
            Assert.True((await api.GetUnfilledTasksAsync(EmployeeId, Iso(LastMonday)))!.IsLocked);
        }

        [Fact]
        public async Task TaskStatusShowsOnTheNextLoadAndAnUnknownTaskFails()
        {
            await using var host = await StartAsync();
            var api = new ApiService(host.Url);

            Assert.True((await api.UpdateTaskStatusAsync(12, "Completed", 100)).success);
            // The new status and progress show up on the next task load for today.
            var task = (await api.GetUnfilledTasksAsync(EmployeeId, Iso(Today)))!.Tasks.Single(t => t.TaskId == 12);
            Assert.Equal("Completed", task.Status);
            Assert.Equal(100, task.Progress);

            // The progress argument is optional; an unknown id fails with the exact message shown.
            var (success, message) = await api.UpdateTaskStatusAsync(4242, "Completed");
            Assert.False(success);
            Assert.Equal("Task 4242 not found.", message);
        }
    }
}
