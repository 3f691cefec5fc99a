namespace SyraRex.DesktopAgent.Models
{
    // Responses that ApiService deserializes and no window reads a member of: GetTodayTasksAsync's,
    // and those of the older server API in ApiService.Legacy.cs.

    public class TodayTasksResponse { }

    public class EmployeeLookupResponse { }

    public class MyTasksResponse { }

    public class EmployeeLastReportResponse { }

    public class AllEmployeesResponse { }

    public class MissingDaysResponse { }

    public class AttendanceSubmissionPayload { }

    public class GlobalPolicyResponse { }

    public class LocalAgentAnalyticsResponse { }
}
