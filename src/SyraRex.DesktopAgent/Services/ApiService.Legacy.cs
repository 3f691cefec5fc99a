/*
 * Wraps the HTTP calls the desktop agent makes to its backend. Connection probing and port
 * discovery each build their own short-timeout HttpClient from a user-entered address, while the
 * other calls go through the instance's _http client and _baseUrl. Reads deserialize JSON straight
 * into model types and turn any exception, including a non-2xx status, into null, so callers
 * cannot tell a network failure from a missing record. Writes return a (Success, Message) pair
 * that carries the server's error text where it can be read. DetectPortAsync falls back to
 * TestConnectionAsync when no candidate port answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using SyraRex.DesktopAgent.Models;

namespace SyraRex.DesktopAgent.Services
{
    public partial class ApiService
    {
        private string NormalizeUrl(string apiBaseUrl)
        {
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
                return "";
            string trimmed = apiBaseUrl.Trim();
            if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
                !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = "http://" + trimmed;
            }
            // TrimEnd removes every trailing slash, so appending "/api/method/ping" in
            // TestConnectionAsync cannot produce a double slash.
            return trimmed.TrimEnd('/');
        }

        /// <summary>
        /// Returns true if either the root URL or "/api/method/ping" answers with a 2xx status,
        /// each within 5 seconds. A non-2xx first response and an exception from the first probe
        /// both fall through to the second probe.
        /// </summary>
        public async Task<bool> TestConnectionAsync(string apiBaseUrl)
        {
            string url = NormalizeUrl(apiBaseUrl);
            if (string.IsNullOrWhiteSpace(url)) return false;

            try
            {
                // Each probe creates and disposes its own client, so this 5-second timeout is
                // separate from the _http client the other methods use.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var res = await client.GetAsync(url);
                if (res.IsSuccessStatusCode) return true;
            }
            catch { }

            // ERPNext fallback
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var res = await client.GetAsync(url + "/api/method/ping");
                return res.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reduces the entered address to scheme plus host, then tries ports 7001, 8080, 8800 and
        /// 8000 in that order, probing "/health" and then "/api/method/ping" on each. The first 2xx
        /// response wins and returns "host:port". In the worst case that is eight requests of up to
        /// 1.5 s each before the fallback runs.
        /// </summary>
        public async Task<(string Url, bool Success)> DetectPortAsync(string apiBaseUrl)
        {
            string host = NormalizeUrl(apiBaseUrl);
            // Blank input scans localhost instead of failing straight away.
            if (string.IsNullOrWhiteSpace(host)) host = "http://localhost";
            
            // Strip any trailing :port or :port/api/erp, :port/api/method from host string
            var cleanHost = host;
            if (cleanHost.Contains("://"))
            {
                var parts = cleanHost.Split("://");
                string protocol = parts[0];
                string domain = parts.Length > 1 ? parts[1] : "";
                if (domain.Contains("/"))
                    domain = domain.Split('/')[0];
                if (domain.Contains(":"))
                    domain = domain.Split(':')[0];
                cleanHost = protocol + "://" + domain;
            }
            else
            {
                if (cleanHost.Contains(":"))
                    cleanHost = cleanHost.Split(':')[0];
            }

            var ports = new List<int> { 7001, 8080, 8800, 8000 };
            
            // Create a lightweight HttpClient with 1.5s timeout for fast scanning
            using var testClient = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1500) };

            foreach (int p in ports)
            {
                string baseUrl = $"{cleanHost}:{p}";
                
                // 1. Try FastAPI /health
                try
                {
                    var res = await testClient.GetAsync($"{baseUrl}/health");
                    if (res.IsSuccessStatusCode)
                        return (baseUrl, true);
                }
                catch { }

                // 2. Try ERPNext /api/method/ping
                try
                {
                    var res = await testClient.GetAsync($"{baseUrl}/api/method/ping");
                    if (res.IsSuccessStatusCode)
                        return (baseUrl, true);
                }
                catch { }
            }

            // Fallback: if localhost scan fails, test base host exactly as entered
            bool originalSuccess = await TestConnectionAsync(apiBaseUrl);
            // Returns the caller's raw input, not the normalized form, together with whether it
            // answered either probe in TestConnectionAsync.
            return (apiBaseUrl, originalSuccess);
        }

        /// <summary>
        /// The identifier is escaped so spaces or "&amp;" cannot break the query string. Any
        /// failure, including a non-2xx status or malformed JSON, yields null.
        /// </summary>
        public async Task<EmployeeLookupResponse?> LookupEmployeeAsync(string identifier)
        {
            try
            {
                var url = $"{_baseUrl}/api/employees/lookup?identifier={Uri.EscapeDataString(identifier)}";
                return await _http.GetFromJsonAsync<EmployeeLookupResponse>(url);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// target_date is appended only when a date string is given, and it is inserted as-is
        /// without escaping. Returns null on any failure.
        /// </summary>
        public async Task<MyTasksResponse?> GetMyTasksAsync(int employeeId, string? date = null)
        {
            try
            {
                var url = $"{_baseUrl}/api/employees/{employeeId}/my-tasks";
                if (!string.IsNullOrEmpty(date))
                    url += $"?target_date={date}";

                return await _http.GetFromJsonAsync<MyTasksResponse>(url);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null on any failure, so a null result does not tell the caller whether the
        /// employee has no report or the call failed.
        /// </summary>
        public async Task<EmployeeLastReportResponse?> GetEmployeeLastReportAsync(int employeeId)
        {
            try
            {
                var url = $"{_baseUrl}/api/employees/local/{employeeId}/last-report";
                return await _http.GetFromJsonAsync<EmployeeLastReportResponse>(url);
            }
            catch
            {
                return null;
            }
        }

        public async Task<AllEmployeesResponse?> GetAllEmployeesAsync()
        {
            try
            {
                var url = $"{_baseUrl}/api/employees/local/all";
                return await _http.GetFromJsonAsync<AllEmployeesResponse>(url);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The days window defaults to 7 and is passed through unchanged as a query parameter.
        /// </summary>
        public async Task<MissingDaysResponse?> GetMissingDaysAsync(int employeeId, int days = 7)
        {
            try
            {
                var url = $"{_baseUrl}/api/missing-days/check?employee_id={employeeId}&days={days}";
                return await _http.GetFromJsonAsync<MissingDaysResponse>(url);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Posts the payload as JSON. On a non-2xx status the message holds the status code name
        /// and the raw response body on separate lines. A thrown exception's message is returned
        /// as-is.
        /// </summary>
        public async Task<(bool Success, string Message)> SubmitAttendanceAsync(AttendanceSubmissionPayload payload)
        {
            try
            {
                var res = await _http.PostAsJsonAsync($"{_baseUrl}/api/attendance/submit", payload);
                if (res.IsSuccessStatusCode)
                {
                    return (true, "Success");
                }
                var errBody = await res.Content.ReadAsStringAsync();
                return (false, $"Attendance submit failed: {res.StatusCode}\n{errBody}");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public async Task<GlobalPolicyResponse?> GetGlobalPolicyAsync()
        {
            try
            {
                var url = $"{_baseUrl}/api/global-policy/resolve";
                return await _http.GetFromJsonAsync<GlobalPolicyResponse>(url);
            }
            catch
            {
                return null;
            }
        }

        public async Task<LocalAgentAnalyticsResponse?> GetLocalAgentAnalyticsAsync(int employeeId)
        {
            try
            {
                var url = $"{_baseUrl}/api/local-agent-analytics?employee_id={employeeId}";
                return await _http.GetFromJsonAsync<LocalAgentAnalyticsResponse>(url);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Posts with an empty body. On a non-2xx status it reads the response as JSON and uses its
        /// "detail" property as the message.
        /// </summary>
        public async Task<(bool Success, string Message)> EmployeeResignAsync(int employeeId)
        {
            try
            {
                var url = $"{_baseUrl}/api/employees/{employeeId}/resign/local";
                var res = await _http.PostAsync(url, null);
                if (res.IsSuccessStatusCode)
                {
                    return (true, "Success");
                }
                try
                {
                    // A body that is not JSON, not an object, or has no "detail" throws or misses
                    // here. The inner catch swallows that, so the generic message below is used.
                    var doc = await res.Content.ReadFromJsonAsync<JsonElement>();
                    if (doc.TryGetProperty("detail", out var detail))
                    {
                        return (false, detail.ToString());
                    }
                }
                catch { }
                return (false, "Failed to submit resignation.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
