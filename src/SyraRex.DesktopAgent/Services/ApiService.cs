/*
 * Wraps the agent's calls to the server's api/v1/desktop endpoints behind one HttpClient, which
 * UpdateBaseUrl can swap for a client with a new base address at runtime. Read methods build a
 * relative query URL, send a GET and deserialize the JSON reply, returning null on any failure, so
 * "no data" and "unreachable" look alike to callers. Write methods post a payload and return a
 * (success, message) pair, taking success text from the reply's "message" property and failure
 * text from ExtractErrorMessage. Some calls first send a short probe through
 * EnsureWorkingConnectionAsync, and no request method lets an exception reach its caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyraRex.DesktopAgent.Models;

namespace SyraRex.DesktopAgent.Services
{
    public partial class ApiService
    {
        /// <summary>
        /// Every method reads this field when it runs, so a client swapped in by UpdateBaseUrl
        /// serves all later requests.
        /// </summary>
        private HttpClient _http;
        private string _baseUrl;
        private readonly List<string> _candidateUrls = new List<string>(AppConfig.CandidateUrls);

        /// <summary>
        /// A null or blank argument falls back to a built-in default address, and trailing slashes
        /// are trimmed so that "host/" and "host" give the same client.
        /// </summary>
        public ApiService(string? baseUrl = null)
        {
            _baseUrl = !string.IsNullOrWhiteSpace(baseUrl) ? baseUrl : "https://erp.example";
            _baseUrl = _baseUrl.TrimEnd('/');
            _http = CreateHttpClient(_baseUrl);
        }

        /// <summary>
        /// The trailing slash on BaseAddress matters for the relative paths used below: with a base
        /// ending in "/erp/", "api/v1/desktop/identify" resolves under "/erp/", but without the
        /// slash the "erp" segment would be replaced. Each request gets 10 seconds before
        /// HttpClient cancels it, and the calling method catches the resulting exception.
        /// </summary>
        private HttpClient CreateHttpClient(string baseUrl)
        {
            return new HttpClient
            {
                BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(10),
                DefaultRequestHeaders = { { "User-Agent", "SyraRex-DesktopAgent/1.0" } }
            };
        }

        /// <summary>
        /// Only requests started after this call use the new client. A null newUrl throws before
        /// anything changes, and a URL that is not absolute throws in CreateHttpClient, which
        /// leaves the old client in use.
        /// </summary>
        public void UpdateBaseUrl(string newUrl)
        {
            _baseUrl = newUrl.TrimEnd('/');
            _http = CreateHttpClient(_baseUrl);
        }

        /// <summary>
        /// Sends a GET with a fixed probe username and a 3-second limit, then ignores the reply,
        /// any error and the timeout alike, so callers always go on and wait at most about 3
        /// seconds longer.
        /// </summary>
        private async Task EnsureWorkingConnectionAsync()
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _http.GetAsync("api/v1/desktop/identify?username=probe", cts.Token);
                return;
            }
            catch { }
        }

        /// <summary>
        /// Returns the object under the reply's "data" property, or null on a non-success status, a
        /// missing "data" or any exception. Unlike the other readers it uses default serializer
        /// options, so the JSON names must match EmployeeProfile's property names in case.
        /// </summary>
        public async Task<EmployeeProfile?> IdentifyEmployeeAsync(string username, string? employeeCode = null, int employeeId = 0)
        {
            await EnsureWorkingConnectionAsync();
            try
            {
                // Filters are appended only when given: username "j doe", code "E7" and id 0 give
                // identify?username=j%20doe&employee_code=E7, because an id of 0 or less is left
                // out.
                string url = $"api/v1/desktop/identify?username={Uri.EscapeDataString(username)}";
                if (!string.IsNullOrWhiteSpace(employeeCode))
                {
                    url += $"&employee_code={Uri.EscapeDataString(employeeCode)}";
                }
                if (employeeId > 0)
                {
                    url += $"&employee_id={employeeId}";
                }

                var response = await _http.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var json = await JsonDocument.ParseAsync(stream);
                    if (json.RootElement.TryGetProperty("data", out var dataElement))
                    {
                        return JsonSerializer.Deserialize<EmployeeProfile>(dataElement.GetRawText());
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Returns the parsed reply, with names matched case-insensitively, or null on a
        /// non-success status, bad JSON or a network error.
        /// </summary>
        public async Task<TimesheetStatusResponse?> CheckTimesheetStatusAsync(int employeeId, string? date = null, string? startDate = null)
        {
            try
            {
                string url = $"api/v1/desktop/timesheet-check?employee_id={employeeId}";
                if (!string.IsNullOrWhiteSpace(date))
                {
                    url += $"&date={Uri.EscapeDataString(date)}";
                }

                // An explicit startDate wins, otherwise AppConfig.DefaultTimesheetStartDate is
                // used, and if both are blank no start_date parameter is sent.
                var effectiveStartDate = !string.IsNullOrWhiteSpace(startDate) ? startDate : AppConfig.DefaultTimesheetStartDate;
                if (!string.IsNullOrWhiteSpace(effectiveStartDate))
                {
                    url += $"&start_date={Uri.EscapeDataString(effectiveStartDate)}";
                }

                var response = await _http.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<TimesheetStatusResponse>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Follows the same contract as CheckTimesheetStatusAsync: null covers every failure, so
        /// callers can't tell a failed call from a JSON null reply.
        /// </summary>
        public async Task<UnfilledTasksResponse?> GetUnfilledTasksAsync(int employeeId, string? date = null)
        {
            try
            {
                string url = $"api/v1/desktop/unfilled-tasks?employee_id={employeeId}";
                if (!string.IsNullOrWhiteSpace(date))
                {
                    url += $"&date={Uri.EscapeDataString(date)}";
                }

                var response = await _http.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<UnfilledTasksResponse>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// A 2xx reply gives (true, server "message" or a stock line). Any other status gives
        /// (false, ExtractErrorMessage text), and an exception gives (false, "Network connection
        /// error: " plus its message).
        /// </summary>
        public async Task<(bool success, string message)> SubmitTimesheetAsync(TimesheetSubmissionPayload payload)
        {
            try
            {
                var response = await _http.PostAsJsonAsync("api/v1/desktop/submit-timesheet", payload);
                if (response.IsSuccessStatusCode)
                {
                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var json = await JsonDocument.ParseAsync(stream);
                    
                    string msg = json.RootElement.TryGetProperty("message", out var msgElement) 
                        ? msgElement.GetString()! 
                        : "Timesheet submitted successfully!";
                    
                    // GetString returns null when "message" is JSON null, and this fallback covers
                    // that case.
                    return (true, msg ?? "Saved!");
                }
                else
                {
                    var errText = await response.Content.ReadAsStringAsync();
                    return (false, ExtractErrorMessage(errText, response.StatusCode));
                }
            }
            catch (Exception ex)
            {
                return (false, "Network connection error: " + ex.Message);
            }
        }

        public async Task<(bool success, string message)> LockWeekAsync(WeekLockPayload payload)
        {
            try
            {
                var response = await _http.PostAsJsonAsync("api/v1/desktop/lock-week", payload);
                if (response.IsSuccessStatusCode)
                {
                    using var stream = await response.Content.ReadAsStreamAsync();
                    using var json = await JsonDocument.ParseAsync(stream);

                    string msg = json.RootElement.TryGetProperty("message", out var msgElement)
                        ? msgElement.GetString()!
                        : "Week locked successfully!";

                    return (true, msg ?? "Locked!");
                }
                else
                {
                    var errText = await response.Content.ReadAsStringAsync();
                    return (false, ExtractErrorMessage(errText, response.StatusCode));
                }
            }
            catch (Exception ex)
            {
                return (false, "Network connection error: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the most readable error text. A blank body gives text such as "Request failed with
        /// status NotFound." from the enum name. In a JSON body a non-blank "error" string wins
        /// over a non-blank "message". So {"error":"Week already locked"} gives "Week already
        /// locked", while an HTML page fails to parse and comes back whole.
        /// </summary>
        private static string ExtractErrorMessage(string? rawResponse, System.Net.HttpStatusCode statusCode)
        {
            if (string.IsNullOrWhiteSpace(rawResponse))
            {
                return $"Request failed with status {statusCode}.";
            }

            try
            {
                using var json = JsonDocument.Parse(rawResponse);
                if (json.RootElement.TryGetProperty("error", out var errorElement) &&
                    !string.IsNullOrWhiteSpace(errorElement.GetString()))
                {
                    return errorElement.GetString()!;
                }
                if (json.RootElement.TryGetProperty("message", out var messageElement) &&
                    !string.IsNullOrWhiteSpace(messageElement.GetString()))
                {
                    return messageElement.GetString()!;
                }
            }
            catch { }

            // This line is reached when the body is not JSON, its root is not an object, or
            // neither property holds a non-blank string.
            return rawResponse.Trim();
        }

        /// <summary>
        /// No date is sent, so the server alone decides which day "today" is.
        /// </summary>
        public async Task<TodayTasksResponse?> GetTodayTasksAsync(int employeeId)
        {
            try
            {
                string url = $"api/v1/desktop/today-tasks?employee_id={employeeId}";
                var response = await _http.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<TodayTasksResponse>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// The anonymous object's snake_case names go out unchanged, and a null progress is still
        /// sent as JSON null. The success body is never read, so the success message is fixed.
        /// </summary>
        public async Task<(bool success, string message)> UpdateTaskStatusAsync(int taskId, string status, int? progress = null)
        {
            try
            {
                var payload = new { task_id = taskId, status = status, progress = progress };
                var response = await _http.PostAsJsonAsync("api/v1/desktop/update-task-status", payload);
                if (response.IsSuccessStatusCode)
                {
                    return (true, "Status updated!");
                }
                else
                {
                    var errText = await response.Content.ReadAsStringAsync();
                    return (false, ExtractErrorMessage(errText, response.StatusCode));
                }
            }
            catch (Exception ex)
            {
                return (false, "Network error: " + ex.Message);
            }
        }

        /// <summary>
        /// Null means the policy could not be fetched, and IdleShutdownService keeps its previous
        /// policy in that case.
        /// </summary>
        public async Task<ShutdownPolicyResponse?> GetShutdownPolicyAsync(int employeeId, string machineName, string username)
        {
            try
            {
                await EnsureWorkingConnectionAsync();
                string url = $"api/v1/desktop/shutdown-policy?employee_id={employeeId}&machine_name={Uri.EscapeDataString(machineName)}&username={Uri.EscapeDataString(username)}";
                var response = await _http.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return JsonSerializer.Deserialize<ShutdownPolicyResponse>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });
                }
            }
            catch (Exception) { }
            return null;
        }

        public async Task<(bool success, string message)> RequestShutdownExemptionAsync(ShutdownExemptionRequest req)
        {
            try
            {
                await EnsureWorkingConnectionAsync();
                var response = await _http.PostAsJsonAsync("api/v1/desktop/request-shutdown-exemption", req);
                // The body is read before the status check, so the same text serves both the
                // success message and ExtractErrorMessage.
                string txt = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        var jsonDoc = JsonDocument.Parse(txt);
                        if (jsonDoc.RootElement.TryGetProperty("message", out var msgEl))
                        {
                            // A JSON null "message" gives the short fallback. A missing "message"
                            // or an unparsable body falls through to the longer stock text below.
                            return (true, msgEl.GetString() ?? "Exemption granted for today.");
                        }
                    }
                    catch { }
                    return (true, "Daily system shutdown exemption granted until next login.");
                }
                return (false, ExtractErrorMessage(txt, response.StatusCode));
            }
            catch (Exception ex)
            {
                return (false, "Network error: " + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same flow as RequestShutdownExemptionAsync, against the revoke endpoint.
        /// </summary>
        public async Task<(bool success, string message)> RevokeShutdownExemptionAsync(ShutdownExemptionRequest req)
        {
            try
            {
                await EnsureWorkingConnectionAsync();
                var response = await _http.PostAsJsonAsync("api/v1/desktop/revoke-shutdown-exemption", req);
                string txt = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        var jsonDoc = JsonDocument.Parse(txt);
                        if (jsonDoc.RootElement.TryGetProperty("message", out var msgEl))
                        {
                            return (true, msgEl.GetString() ?? "Exemption revoked.");
                        }
                    }
                    catch { }
                    return (true, "Daily system shutdown exemption revoked successfully. Auto-shutdown protection resumed.");
                }
                return (false, ExtractErrorMessage(txt, response.StatusCode));
            }
            catch (Exception ex)
            {
                return (false, "Network error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports only whether the server accepted the event. Any exception becomes false, so
        /// awaiting callers such as ExecuteSystemShutdown always carry on.
        /// </summary>
        public async Task<bool> LogShutdownEventAsync(ShutdownEventLogRequest req)
        {
            try
            {
                await EnsureWorkingConnectionAsync();
                var response = await _http.PostAsJsonAsync("api/v1/desktop/log-shutdown-event", req);
                return response.IsSuccessStatusCode;
            }
            catch (Exception) { return false; }
        }
    }
}
