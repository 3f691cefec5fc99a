// Stand-in for the SyraRex ERP server: the endpoints of the v1 desktop API that the agent's ApiService calls,
// each answer worked out from the in-memory state (the seed, then what the agent stores).
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace SyraRexServer;

public record EntryBody(int TaskId, int ProjectId, string? ProjectCode, string? BlockName, string? Stage, string? Deliverable,
    bool IsOtherProject, string? TaskTitle, double Hours, string? Reason, string? Description, string? Status, int? Progress);
public record SubmitBody(int EmployeeId, DateOnly WorkDate, List<EntryBody>? Entries, bool IsLeave, bool IsHalfDay, string? EarlyLeaveReason);
public record LockBody(int EmployeeId, DateOnly StartDate, DateOnly EndDate);
public record TaskStatusBody(int TaskId, string Status, int? Progress);
public record ExemptionBody(int EmployeeId, string MachineName, string Username, string Reason, string RequestedVia);
public record ShutdownEventBody(int EmployeeId, string MachineName, string Username, string EventType, int IdleDurationMinutes, string? ActiveProcesses, string Details);
public record TaskRow(int TaskId, int ProjectId, string ProjectCode, string ProjectName, string TaskTitle, string Stage, string Category,
    string BlockName, string Deliverable, bool IsOtherProject, double AllocatedHours, double LoggedHours, string Status, int? Progress, string Reason, bool IsAllocated);

public class StubServer
{
    public const double DayHours = 8.0;
    public const double WeekHours = 45.0;

    private readonly Seed _seed;
    private readonly List<(int EmployeeId, DateOnly Date, EntryBody Entry)> _entries = new();
    private readonly HashSet<(int EmployeeId, DateOnly Date)> _leaveDays = new();
    private readonly HashSet<(int EmployeeId, DateOnly Date)> _lockedDays = new();
    private readonly Dictionary<(string Machine, DateOnly Date), (int Id, string Reason)> _exemptions = new();
    private int _nextExemptionId = 1;

    public StubServer(Seed seed) => _seed = seed;

    /// <summary>Builds the server over the seed; tests start it in-process with "--urls http://127.0.0.1:0".</summary>
    public static WebApplication Build(Seed seed, params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        var server = new StubServer(seed);
        var api = app.MapGroup("api/v1/desktop");

        api.MapGet("identify", (string? username, [FromQuery(Name = "employee_code")] string? employeeCode, [FromQuery(Name = "employee_id")] int? employeeId)
            => server.Locked(() => server.Identify(username, employeeCode, employeeId ?? 0)));
        api.MapGet("timesheet-check", ([FromQuery(Name = "employee_id")] int employeeId, DateOnly? date, [FromQuery(Name = "start_date")] DateOnly? startDate)
            => server.Locked(() => server.TimesheetCheck(employeeId, date, startDate)));
        api.MapGet("unfilled-tasks", ([FromQuery(Name = "employee_id")] int employeeId, DateOnly? date)
            => server.Locked(() => server.UnfilledTasks(employeeId, date)));
        api.MapPost("submit-timesheet", (SubmitBody body) => server.Locked(() => server.SubmitTimesheet(body)));
        api.MapPost("lock-week", (LockBody body) => server.Locked(() => server.LockWeek(body)));
        api.MapPost("update-task-status", (TaskStatusBody body) => server.Locked(() => server.UpdateTaskStatus(body)));
        api.MapGet("shutdown-policy", ([FromQuery(Name = "machine_name")] string? machineName) => server.Locked(() => server.ShutdownPolicy(machineName ?? "")));
        api.MapPost("request-shutdown-exemption", (ExemptionBody body) => server.Locked(() => server.RequestExemption(body)));
        api.MapPost("revoke-shutdown-exemption", (ExemptionBody body) => server.Locked(() => server.RevokeExemption(body)));
        api.MapPost("log-shutdown-event", (ShutdownEventBody body) => server.Locked(() => server.LogShutdownEvent(body)));
        return app;
    }

    private IResult Locked(Func<IResult> handler)
    {
        lock (this) return handler();
    }

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
    private static DateOnly MondayOf(DateOnly d) => d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
    private static bool IsWorkingDay(DateOnly d) => d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd");
    private static string WeekText(DateOnly monday) => $"{monday:dd MMM} - {monday.AddDays(6):dd MMM yyyy}";
    private static IEnumerable<DateOnly> Days(DateOnly from, DateOnly to)
    {
        for (var d = from; d <= to; d = d.AddDays(1)) yield return d;
    }

    private static IResult Error(int status, string message) => Results.Json(new { Error = message }, statusCode: status);
    private static IResult NoEmployee(int id) => Error(404, $"Employee {id} not found.");

    private Employee? FindEmployee(int id) => _seed.Employees.FirstOrDefault(e => e.Id == id);
    private IEnumerable<EntryBody> EntriesOf(int employeeId, DateOnly from, DateOnly to)
        => _entries.Where(e => e.EmployeeId == employeeId && e.Date >= from && e.Date <= to).Select(e => e.Entry);
    private double Logged(int employeeId, DateOnly d) => EntriesOf(employeeId, d, d).Sum(e => e.Hours);
    private bool IsFilled(int employeeId, DateOnly d) => Logged(employeeId, d) >= DayHours || _leaveDays.Contains((employeeId, d));

    // Work on a project, listed or not; the rest (internal tasks, leave) is general.
    private static bool IsProjectWork(EntryBody e)
        => e.IsOtherProject || e.ProjectId > 0 || (!string.IsNullOrEmpty(e.ProjectCode) && e.ProjectCode != "INTERNAL");

    private object Attendance(int employeeId, DateOnly d)
    {
        var punch = _seed.Attendance.FirstOrDefault(p => p.EmployeeId == employeeId && p.Date == d);
        return punch != null
            ? new { punch.CheckIn, punch.CheckOut, punch.Status }
            : new { CheckIn = "", CheckOut = "", Status = "Not Punched" };
    }

    public IResult Identify(string? username, string? employeeCode, int employeeId)
    {
        var employee = employeeId > 0 ? FindEmployee(employeeId)
            : !string.IsNullOrWhiteSpace(employeeCode) ? _seed.Employees.FirstOrDefault(e => e.EmployeeCode.Equals(employeeCode.Trim(), StringComparison.OrdinalIgnoreCase))
            : _seed.Employees.FirstOrDefault(e => e.Username.Equals(username ?? "", StringComparison.OrdinalIgnoreCase));
        if (employee == null) return Error(404, "No employee matches this user, code or id.");
        return Results.Ok(new
        {
            Success = true,
            Data = new { employee.Id, employee.Name, employee.EmployeeCode, employee.Designation, employee.Department }
        });
    }

    public IResult TimesheetCheck(int employeeId, DateOnly? date, DateOnly? startDate)
    {
        var employee = FindEmployee(employeeId);
        if (employee == null) return NoEmployee(employeeId);
        var day = date ?? Today;
        var start = startDate ?? employee.StartDate ?? Today;
        if (employee.StartDate > start) start = employee.StartDate.Value;

        var missing = Days(start, Today.AddDays(-1)).Where(d => IsWorkingDay(d) && !IsFilled(employeeId, d)).Select(d => new
        {
            Date = Iso(d),
            DateFormatted = d.ToString("ddd, dd MMM yyyy"),
            LoggedHours = Logged(employeeId, d),
            RequiredHours = DayHours,
            MissingHours = DayHours - Logged(employeeId, d),
            HasLeave = _leaveDays.Contains((employeeId, d))
        }).ToList();

        var prevMonday = MondayOf(Today).AddDays(-7);
        var prevSunday = prevMonday.AddDays(6);
        bool weekLockPending = start <= prevSunday && !_lockedDays.Contains((employeeId, prevMonday))
            && Days(start > prevMonday ? start : prevMonday, prevSunday).All(d => !IsWorkingDay(d) || IsFilled(employeeId, d));
        bool remoteUnlocked = employee.RemoteUnlockUntil > DateTime.Now;

        var week = EntriesOf(employeeId, MondayOf(day), MondayOf(day).AddDays(6)).ToList();
        double total = week.Sum(e => e.Hours);
        double project = week.Where(IsProjectWork).Sum(e => e.Hours);

        return Results.Ok(new
        {
            IsAccounted = (missing.Count == 0 && !weekLockPending) || employee.IsExempt || remoteUnlocked,
            employee.IsExempt,
            employee.ExemptionReason,
            IsRemoteUnlocked = remoteUnlocked,
            employee.RemoteUnlockReason,
            RemoteUnlockUntil = employee.RemoteUnlockUntil?.ToString("yyyy-MM-dd HH:mm") ?? "",
            IsWeekLockPending = weekLockPending,
            PrevWeekEnd = Iso(prevSunday),
            PrevWeekFormatted = WeekText(prevMonday),
            PrevWeekLogged = EntriesOf(employeeId, prevMonday, prevSunday).Sum(e => e.Hours),
            MissingDays = missing,
            MissingDaysCount = missing.Count,
            TargetDate = missing.FirstOrDefault()?.Date ?? "",
            LockedDates = _lockedDays.Where(l => l.EmployeeId == employeeId).Select(l => l.Date).Order().Select(Iso).ToList(),
            SelectedWeekFormatted = WeekText(MondayOf(day)),
            TodayAttendance = Attendance(employeeId, day),
            WeeklyUtilization = new
            {
                TotalHours = total,
                ProjectHours = project,
                GeneralHours = total - project,
                ProjectUtilizationPct = total > 0 ? project / total * 100.0 : 0.0,
                Shortfall = Math.Max(0, WeekHours - total)
            },
            IsDateLocked = _lockedDays.Contains((employeeId, day)),
            IsWeekLocked = _lockedDays.Contains((employeeId, MondayOf(day)))
        });
    }

    private TaskRow Row(ProjectTask t, double allocated, double logged, string reason, bool isAllocated)
    {
        var project = _seed.Projects.FirstOrDefault(p => p.Id == t.ProjectId);
        return new TaskRow(t.Id, t.ProjectId, project?.Code ?? "", project?.Name ?? "", t.Title, t.Stage, t.Category, "", "", false,
            allocated, logged, t.Status, t.Progress, reason, isAllocated);
    }

    public IResult UnfilledTasks(int employeeId, DateOnly? date)
    {
        var employee = FindEmployee(employeeId);
        if (employee == null) return NoEmployee(employeeId);
        var day = date ?? Today;
        var allocated = _seed.Tasks.Where(t => t.EmployeeId == employeeId).ToList();
        var dayEntries = EntriesOf(employeeId, day, day).ToList();

        var tasks = allocated.Select(t =>
        {
            var entry = dayEntries.FirstOrDefault(e => e.TaskId == t.Id);
            return Row(t, t.AllocatedHours, entry?.Hours ?? 0, entry?.Reason ?? "", true);
        }).Concat(dayEntries.Where(e => allocated.All(t => t.Id != e.TaskId)).Select(e =>
        {
            // A seeded task's status and progress are the task's own, not what the entry was saved with.
            var seeded = _seed.Tasks.FirstOrDefault(t => t.Id == e.TaskId);
            return new TaskRow(e.TaskId, e.ProjectId, e.ProjectCode ?? "",
                _seed.Projects.FirstOrDefault(p => p.Id == e.ProjectId)?.Name ?? e.ProjectCode ?? "",
                e.TaskTitle ?? "", e.Stage ?? "", e.Stage ?? "", e.BlockName ?? "", e.Deliverable ?? "", e.IsOtherProject,
                0, e.Hours, seeded != null ? seeded.Status : e.Status ?? "", seeded != null ? seeded.Progress : e.Progress, e.Reason ?? "", false);
        })).ToList();

        var projectIds = allocated.Select(t => t.ProjectId).ToHashSet();
        var available = _seed.Tasks.Where(t => projectIds.Contains(t.ProjectId) && t.Status != "Completed")
            .Select(t => Row(t, t.EmployeeId == employeeId ? t.AllocatedHours : 0, 0, "", t.EmployeeId == employeeId)).ToList();

        return Results.Ok(new
        {
            Tasks = tasks,
            AvailableTasks = available,
            Attendance = Attendance(employeeId, day),
            DefaultDivision = employee.Division,
            IsLocked = _lockedDays.Contains((employeeId, day)),
            IsWeekLocked = _lockedDays.Contains((employeeId, MondayOf(day))),
            _seed.AllowUnlistedProjects
        });
    }

    private static bool SameTask(EntryBody a, EntryBody b)
        => a.TaskId == b.TaskId && (a.TaskId != 0 || (a.ProjectCode == b.ProjectCode && a.TaskTitle == b.TaskTitle));

    public IResult SubmitTimesheet(SubmitBody body)
    {
        if (FindEmployee(body.EmployeeId) == null) return NoEmployee(body.EmployeeId);
        var day = body.WorkDate;
        if (_lockedDays.Contains((body.EmployeeId, day)))
            return Error(409, $"Timesheet for {Iso(day)} is part of a locked week and cannot be modified.");
        var entries = body.Entries ?? new List<EntryBody>();
        if (entries.Count == 0 && !body.IsLeave) return Error(400, $"No hours to save for {Iso(day)}.");

        foreach (var entry in entries)
        {
            _entries.RemoveAll(e => e.EmployeeId == body.EmployeeId && e.Date == day && SameTask(e.Entry, entry));
            _entries.Add((body.EmployeeId, day, entry));
        }
        if (body.IsLeave) _leaveDays.Add((body.EmployeeId, day));

        return Results.Ok(new
        {
            Success = true,
            Message = body.IsLeave
                ? $"Leave recorded for {Iso(day)} ({entries.Sum(e => e.Hours):F1} hrs)."
                : $"Timesheet for {Iso(day)} saved: {entries.Sum(e => e.Hours):F1} hrs."
        });
    }

    public IResult LockWeek(LockBody body)
    {
        var employee = FindEmployee(body.EmployeeId);
        if (employee == null) return NoEmployee(body.EmployeeId);
        var upTo = body.EndDate < Today ? body.EndDate : Today;
        var shortDays = Days(body.StartDate, upTo)
            .Where(d => IsWorkingDay(d) && !(d < employee.StartDate) && !IsFilled(body.EmployeeId, d)).ToList();
        if (shortDays.Count > 0)
        {
            return Error(422, "The week cannot be locked, these days are short of hours: "
                + string.Join(", ", shortDays.Select(d => $"{Iso(d)} ({Logged(body.EmployeeId, d):F1} / {DayHours:F1} hrs)")) + ".");
        }

        foreach (var d in Days(body.StartDate, body.EndDate)) _lockedDays.Add((body.EmployeeId, d));
        return Results.Ok(new { Success = true, Message = $"Week {Iso(body.StartDate)} to {Iso(body.EndDate)} submitted and locked." });
    }

    public IResult UpdateTaskStatus(TaskStatusBody body)
    {
        var task = _seed.Tasks.FirstOrDefault(t => t.Id == body.TaskId);
        if (task == null) return Error(404, $"Task {body.TaskId} not found.");
        task.Status = body.Status;
        if (body.Progress != null) task.Progress = body.Progress;
        return Results.Ok(new { Success = true, Message = $"Task {task.Id} set to {task.Status}." });
    }

    private static (string, DateOnly) ExemptionKey(string machineName) => (machineName.ToUpperInvariant(), Today);

    public IResult ShutdownPolicy(string machineName)
    {
        var policy = _seed.ShutdownPolicy;
        bool exempt = _exemptions.TryGetValue(ExemptionKey(machineName), out var exemption);
        return Results.Ok(new
        {
            Success = true,
            policy.Enabled,
            policy.IdleTimeoutMinutes,
            policy.ActiveAfterHour,
            policy.WarningDurationSeconds,
            policy.RenderingProfiles,
            IsExempt = exempt,
            ExemptionDate = exempt ? Iso(Today) : "",
            ExemptionReason = exempt ? exemption.Reason : "",
            ExemptionId = exempt ? exemption.Id : (int?)null
        });
    }

    public IResult RequestExemption(ExemptionBody body)
    {
        var key = ExemptionKey(body.MachineName);
        if (_exemptions.ContainsKey(key))
            return Results.Ok(new { Success = true, Message = $"{body.MachineName} is already exempt from auto-shutdown today." });
        _exemptions[key] = (_nextExemptionId++, body.Reason);
        return Results.Ok(new { Success = true, Message = $"{body.MachineName} is exempt from auto-shutdown for {Iso(Today)}." });
    }

    public IResult RevokeExemption(ExemptionBody body)
    {
        if (!_exemptions.Remove(ExemptionKey(body.MachineName)))
            return Error(404, $"No shutdown exemption is recorded for {body.MachineName} today.");
        return Results.Ok(new { Success = true, Message = $"Auto-shutdown protection resumed for {body.MachineName}." });
    }

    public IResult LogShutdownEvent(ShutdownEventBody body)
    {
        Console.WriteLine($"[shutdown-event] {DateTime.Now:yyyy-MM-dd HH:mm:ss} {body.MachineName} ({body.Username}, employee {body.EmployeeId}): "
            + $"{body.EventType} after {body.IdleDurationMinutes} min idle. {body.Details} {body.ActiveProcesses}".TrimEnd());
        return Results.Ok(new { Success = true, Message = "Event logged." });
    }
}
