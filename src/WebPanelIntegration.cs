/*
 * Sends donation statistics and anti-cheat reports as JSON POST bodies to two endpoints under a
 * web panel base URL, and records each outcome in a log file beside the executable. Both senders
 * read the base URL from AppSettings on every call and skip the request when it is empty. They
 * turn a non-success status or any exception into an error log line and a false result, so callers
 * only get a bool. One static HttpClient and one static SimpleLogger serve all calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvnoRex
{
    public static class WebPanelIntegration
    {
        private static readonly SimpleLogger _logger = CreateLogger();
        private static readonly HttpClient httpClient = new HttpClient();
        
        /// <summary>
        /// Each call opens the log file, appends one line and closes it again, and every write sits
        /// in a catch that discards failures, so a locked or unwritable file never stops a send.
        /// Lines read [timestamp] [LEVEL] message in local time.
        /// </summary>
        private class SimpleLogger
        {
            /// <summary>
            /// Resolved once per logger, relative to the application's base directory rather than
            /// the working directory.
            /// </summary>
            private readonly string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webpanel_integration.log");
            
            public void LogInformation(string message)
            {
                try
                {
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    var logMessage = $"[{timestamp}] [INFO] {message}";
                    File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
                }
                catch { }
            }
            
            public void LogWarning(string message)
            {
                try
                {
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    var logMessage = $"[{timestamp}] [WARN] {message}";
                    File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
                }
                catch { }
            }
            
            /// <summary>
            /// The exception's ToString, which includes type, message and stack trace, is appended
            /// after a newline, so one entry can span several lines of the file.
            /// </summary>
            public void LogError(string message, Exception? exception = null)
            {
                try
                {
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    var logMessage = $"[{timestamp}] [ERROR] {message}";
                    if (exception != null)
                    {
                        logMessage += $"\nException: {exception}";
                    }
                    File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
                }
                catch { }
            }

            /// <summary>
            /// Calls such as LogError(text, ex.Message) bind here rather than to the Exception
            /// overloads, because a string argument cannot convert to Exception. string.Format runs
            /// inside the try, so placeholders that don't match the arguments drop the line instead
            /// of throwing.
            /// </summary>
            public void LogError(string message, params object[] args)
            {
                try
                {
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    var logMessage = $"[{timestamp}] [ERROR] " + string.Format(message, args);
                    File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
                }
                catch { }
            }

            public void LogError(Exception exception, string message)
            {
                LogError(message, exception);
            }

            public void LogInformation(string message, params object[] args)
            {
                LogInformation(string.Format(message, args));
            }

            public void LogWarning(string message, params object[] args)
            {
                LogWarning(string.Format(message, args));
            }

            /// <summary>
            /// Produces two separate entries: the formatted warning, then an ERROR line carrying
            /// the exception under a fixed caption.
            /// </summary>
            public void LogWarning(string message, Exception exception, params object[] args)
            {
                LogWarning(string.Format(message, args));
                LogError(exception, "Additional exception info");
            }

            public void LogError(string message, Exception exception, params object[] args)
            {
                LogError(string.Format(message, args), exception);
            }
        }

        /// <summary>
        /// The anonymous property names are already camel case, so the naming policy leaves them
        /// unchanged. Both dates are written as local time in yyyy-MM-ddTHH:mm:ss with no offset;
        /// lastUpdated comes from the donation and sentAt from the clock at send time.
        /// </summary>
        public static async Task<bool> SendDonationStatsToWebPanel(DonationInfo donationInfo)
        {
            try
            {
                var webPanelUrl = AppSettings.Default.WebPanelUrl;
                if (string.IsNullOrEmpty(webPanelUrl))
                {
                    _logger.LogWarning("Web panel URL is not configured");
                    return false;
                }

                var donationData = new
                {
                    targetAmount = donationInfo.TargetAmount,
                    currentAmount = donationInfo.CurrentAmount,
                    currency = donationInfo.Currency,
                    progressPercentage = donationInfo.ProgressPercentage,
                    remainingAmount = donationInfo.RemainingAmount,
                    isCompleted = donationInfo.IsCompleted,
                    isActive = donationInfo.IsActive,
                    description = donationInfo.Description,
                    lastUpdated = donationInfo.LastUpdated.ToString("yyyy-MM-ddTHH:mm:ss"),
                    sentAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
                };

                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = false,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };

                var content = new StringContent(
                    JsonSerializer.Serialize(donationData, jsonOptions),
                    Encoding.UTF8,
                    "application/json");

                // Trimming trailing slashes first means a base configured with or without a final
                // slash gives exactly one slash before api/donation/stats.
                var url = webPanelUrl.TrimEnd('/') + "/api/donation/stats";
                var response = await httpClient.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Donation stats sent to web panel successfully");
                    return true;
                }
                else
                {
                    // The response body is read only on failure and logged with the status name,
                    // for example NotFound.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Failed to send donation stats to web panel. Status: {0}, Error: {1}", 
                        response.StatusCode.ToString(), errorContent);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and serialization failures all land here; only the
                // message is logged, since this call binds to the params overload rather than one
                // taking an Exception.
                _logger.LogError("Error sending donation stats to web panel: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends a cheat detection report to the web panel
        /// </summary>
        public static async Task<bool> SendReportToWebPanel(AntiCheatService.Report report)
        {
            try
            {
                var webPanelUrl = AppSettings.Default.WebPanelUrl;
                if (string.IsNullOrEmpty(webPanelUrl))
                {
                    _logger.LogWarning("Web panel URL is not configured");
                    return false;
                }

                // Conversion runs inside the try, so an exception while reading the report also
                // ends as a logged error and a false result.
                var reportData = ConvertReportToWebPanelFormat(report);
                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = false,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                };

                var content = new StringContent(
                    JsonSerializer.Serialize(reportData, jsonOptions),
                    Encoding.UTF8,
                    "application/json");

                // Reports use a different endpoint from donation stats but the same serializer
                // settings and failure handling.
                var url = webPanelUrl.TrimEnd('/') + "/api/receive_log";
                var response = await httpClient.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Report sent to web panel successfully");
                    return true;
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Failed to send report to web panel. Status: {0}, Error: {1}", 
                        response.StatusCode.ToString(), errorContent);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error sending report to web panel: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Every detection becomes an entry with the same seven fields, so all kinds can be read as
        /// one list even where a field carries something other than its name suggests. Fields with
        /// no source in a detection get fixed text, zero or the current time.
        /// </summary>
        private static object ConvertReportToWebPanelFormat(AntiCheatService.Report report)
        {
            // Convert AntiCheat reports to web panel format
            var webPanelReports = new List<object>();

            // Add cheat file reports
            foreach (var cheat in report.DetectedCheats)
            {
                // File detections carry the file's own creation, write and access times.
                webPanelReports.Add(new
                {
                    type = "file",
                    fileName = cheat.FileName,
                    filePath = cheat.Location,
                    size = cheat.Size,
                    creationTime = cheat.CreationTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                    lastModified = cheat.LastWriteTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                    lastAccess = cheat.LastAccessTime.ToString("yyyy-MM-ddTHH:mm:ss")
                });
            }

            // Add AlphaTools report
            if (report.HasAlphaTools)
            {
                // The boolean flag has no file behind it, so the entry uses fixed text, size 0 and
                // the current time for all three timestamps; at most one such entry is added.
                webPanelReports.Add(new
                {
                    type = "alphatools",
                    fileName = "AlphaTools detected",
                    filePath = "Battlefield 2 Profiles",
                    size = 0,
                    creationTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    lastModified = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    lastAccess = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
                });
            }

            // Add Bloody macros
            foreach (var macro in report.BloodyMacros)
            {
                // Macro entries take name, path and size from the detection but stamp all three
                // times with the current moment.
                webPanelReports.Add(new
                {
                    type = "bloody_macro",
                    fileName = macro.FileName,
                    filePath = macro.FilePath,
                    size = macro.Size,
                    creationTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    lastModified = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    lastAccess = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
                });
            }

            // Add suspicious processes
            foreach (var process in report.SuspiciousProcesses)
            {
                // filePath holds the text Process ID: followed by the id, size holds the memory
                // usage value, and all three times repeat the process start time.
                webPanelReports.Add(new
                {
                    type = "suspicious_process",
                    fileName = process.Name,
                    filePath = $"Process ID: {process.Id}",
                    size = process.MemoryUsage,
                    creationTime = process.StartTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                    lastModified = process.StartTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                    lastAccess = process.StartTime.ToString("yyyy-MM-ddTHH:mm:ss")
                });
            }

            // nickname is the first entry of PlayerNicks, or Unknown when the list is empty.
            // hasCheats is true whenever the list has any entry, suspicious processes alone
            // included, and totalReports equals its count. preReport holds the whole report
            // serialized separately with indentation, so it arrives as one escaped JSON string
            // inside the outer object.
            return new
            {
                nickname = report.PlayerNicks.Count > 0 ? report.PlayerNicks[0] : "Unknown",
                timestamp = report.Timestamp.ToString("yyyy-MM-ddTHH:mm:ss"),
                ip = report.PlayerIP,
                country = report.PlayerCountry,
                city = report.City,
                isp = report.ISP,
                systemInfo = new
                {
                    osName = report.SystemInfo.OSName,
                    osVersion = report.SystemInfo.OSVersion,
                    osArchitecture = report.SystemInfo.OSArchitecture,
                    cpuName = report.SystemInfo.CPUName,
                    cpuCores = report.SystemInfo.CPUCores,
                    cpuThreads = report.SystemInfo.CPUThreads,
                    totalMemory = report.SystemInfo.TotalMemory
                },
                peripherals = report.MouseInfo.Select(m => new
                {
                    mouseName = m.Name,
                    manufacturer = m.Manufacturer,
                    deviceId = m.DeviceID
                }).ToList(),
                reports = webPanelReports,
                totalReports = webPanelReports.Count,
                hasCheats = webPanelReports.Count > 0,
                preReport = JsonSerializer.Serialize(report, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                })
            };
        }

        private static SimpleLogger CreateLogger()
        {
            return new SimpleLogger();
        }
    }
}
