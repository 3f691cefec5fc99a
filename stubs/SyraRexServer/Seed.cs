// Stand-in for the SyraRex ERP server: the seed that its in-memory state starts from (seed.json).
using System.Text.Json;

namespace SyraRexServer;

public class Seed
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public bool AllowUnlistedProjects { get; set; } = true;
    public List<Employee> Employees { get; set; } = new();
    public List<Project> Projects { get; set; } = new();
    public List<ProjectTask> Tasks { get; set; } = new();
    public List<Punch> Attendance { get; set; } = new();
    public ShutdownPolicy ShutdownPolicy { get; set; } = new();

    public static Seed Load(string path) => JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), Json)!;
}

public class Employee
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string EmployeeCode { get; set; } = "";
    public string Username { get; set; } = "";
    public string Designation { get; set; } = "";
    public string Department { get; set; } = "";
    public string Division { get; set; } = "PHARMA";
    public DateOnly? StartDate { get; set; }
    // An administrator's settings: exempt from enforcement, or unlocked remotely until a time.
    public bool IsExempt { get; set; }
    public string ExemptionReason { get; set; } = "";
    public DateTime? RemoteUnlockUntil { get; set; }
    public string RemoteUnlockReason { get; set; } = "";
}

public class Project
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

public class ProjectTask
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public string Title { get; set; } = "";
    public string Stage { get; set; } = "";
    public string Category { get; set; } = "";
    public int EmployeeId { get; set; }
    public double AllocatedHours { get; set; }
    public string Status { get; set; } = "Not Started";
    public int? Progress { get; set; }
}

public class Punch
{
    public int EmployeeId { get; set; }
    public DateOnly Date { get; set; }
    public string CheckIn { get; set; } = "";
    public string CheckOut { get; set; } = "";
    public string Status { get; set; } = "";
}

public class ShutdownPolicy
{
    public bool Enabled { get; set; } = true;
    public int IdleTimeoutMinutes { get; set; } = 60;
    public int ActiveAfterHour { get; set; } = 19;
    public int WarningDurationSeconds { get; set; } = 300;
    public List<RenderingProfile> RenderingProfiles { get; set; } = new();
}

public class RenderingProfile
{
    public string Name { get; set; } = "";
    public List<string> ProcessNames { get; set; } = new();
    public long MinRamMb { get; set; }
    public bool CheckCpu { get; set; }
    public double MinCpuPercent { get; set; }
}
