using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Management;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace EvnoRex
{
	/// <summary>
	/// Builds a report of player nicknames, profile files, cheat files, macro files, processes,
	/// hardware and network details. RunAsync does nothing unless both consent settings are
	/// accepted.
	/// </summary>
	public class AntiCheatService
	{
		// Simple logger implementation
		private class SimpleLogger
		{
			/// <summary>
			/// The log file sits next to the executable. Every write appends to it, so it grows
			/// without limit.
			/// </summary>
			private readonly string logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "anticheat_service.log");

			public void LogInformation(string message)
			{
				// Logging must never throw into the scan, so any I/O failure here is swallowed and
				// the line is lost.
				try
				{
					string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
					string logMessage = $"[{timestamp}] [INFO] {message}";
					File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
				}
				catch { }
			}

			public void LogWarning(string message)
			{
				try
				{
					string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
					string logMessage = $"[{timestamp}] [WARN] {message}";
					File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
				}
				catch { }
			}

			public void LogError(string message, Exception exception = null)
			{
				try
				{
					string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
					string logMessage = $"[{timestamp}] [ERROR] {message}";
					if (exception != null)
					{
						// The exception's full ToString, including the stack trace, goes on the
						// lines after the message.
						logMessage += $"\nException: {exception}";
					}
					File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
				}
				catch { }
			}

			// Add method overload for string.Format style arguments
			public void LogError(string message, params object[] args)
			{
				try
				{
					string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
					// Placeholders in the message are not filled in. Arguments are appended after
					// " | ", so ("x {A}", 1, 2) logs "x {A} | 1, 2".
					string formattedMessage = args != null && args.Length > 0
						? $"{message} | {string.Join(", ", args.Select(a => a?.ToString()))}"
						: message;
					string logMessage = $"[{timestamp}] [ERROR] {formattedMessage}";
					File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
				}
				catch { }
			}

			// Add method overload for (Exception, string) style arguments
			public void LogError(Exception exception, string message)
			{
				LogError(message, exception);
			}

			// Add method overloads for string.Format style arguments
			public void LogInformation(string message, params object[] args)
			{
				// Uses the same " | " joining as the error overload, so "{Name}"-style
				// placeholders stay in the text as written.
				string formattedMessage = args != null && args.Length > 0
					? $"{message} | {string.Join(", ", args.Select(a => a?.ToString()))}"
					: message;
				LogInformation(formattedMessage);
			}

			public void LogWarning(string message, params object[] args)
			{
				string formattedMessage = args != null && args.Length > 0
					? $"{message} | {string.Join(", ", args.Select(a => a?.ToString()))}"
					: message;
				LogWarning(formattedMessage);
			}

			// Add method overload for (string, Exception, params object[])
			public void LogWarning(string message, Exception exception, params object[] args)
			{
				// Writes two entries, a warning with the arguments and then a separate error
				// carrying the exception.
				LogWarning(message, args);
				LogError(exception, "Additional exception info");
			}

			// Add method overload for (string, Exception, params object[])
			public void LogError(string message, Exception exception, params object[] args)
			{
				string logMessage = message;
				// Unlike the other overloads, this one uses string.Format. A message whose
				// placeholders don't match the arguments falls back to the raw text instead of
				// throwing.
				try
				{
					if (args != null && args.Length > 0)
						logMessage = string.Format(message, args);
				}
				catch { logMessage = message; }
				LogError(logMessage, exception);
			}
		}

		/// <summary>
		/// Created before the path fields, so every later static initializer and method can log.
		/// </summary>
		private static readonly SimpleLogger _logger = CreateLogger();

		private static readonly string profilesPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
			"Battlefield 2",
			"Profiles"
		);

		private static readonly string alphaToolsPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
			"Battlefield 2",
			"AlphaTools"
		);

		private static readonly string[] knownCheats = new[]
		{
			"AlphaInjecTor.exe",
			"AlphaInjector.exe",
			"AlphaTools.dll",
			"ProcessHacker.exe",
			"antioppressor_[unknowncheats.me]_.exe",
			"Krilu92 + Rendx9dll.rar",
			"Krilu92 + Rendx9dll_[unknowncheats.me]_.rar",
			"KRILU92.exe",
			"BF2018.rar",
			"BF2018_[unknowncheats.me]_.rar",
			"UltraBF2.exe",
			"BFL0oL_nameTags.rar",
			"BFL0oL_nameTags_[unknowncheats.me]_.rar",
			"BFL0oL_nameTags.dll",
			"pUbLiC 1.5.rar",
			"pUbLiC 1.5_[unknowncheats.me]_.rar",
			"BF2_FRAMWEORK.dll",
			"BF2_FRAMWEORK_[unknowncheats.me]_.dll",
			"pUbLiC 1.1.rar",
			"pUbLiC 1.1_[unknowncheats.me]_.rar",
			"BF2_Revive-FiNaL.dll",
			"SOH BF2.exe",
			"speedhack.dll",
			"speedhack_[unknowncheats.me]_.dll"
		};

		// Additional suspicious processes
		private static readonly string[] suspiciousProcesses = new[]
		{
			"ProcessHacker",
			"HxD",
			"dnSpy",
			"ILSpy",
			"dotPeek",
			"Reflector",
			"Fiddler",
			"Wireshark",
			"Charles",
			"BurpSuite"
		};

		private static readonly string[] directoriesToScan = new[]
		{
			Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
			Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
			Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
			Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Local"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "Roaming"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "My Games"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games")
		};

		// Predefined Bloody paths
		private static readonly string[] bloodyPaths = new[]
		{
			@"C:\Program Files (x86)\Bloody7\WorkShop8",
			@"C:\Program Files\Bloody7\WorkShop8",
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), @"AppData\Roaming\Bloody"),
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bloody"),
			@"C:\Program Files (x86)\Bloody7\WorkShop8\Profiles"
		};

		// File extensions to search for Bloody macros
		private static readonly string[] bloodyFileExtensions = new[]
		{
			"*.bcf",
			"*.bmf",
			"*.bsk"
		};

		// Specific AlphaTools zip file name
		private static readonly string alphaToolsZip = "AlphaTools_1.5.0.0_[unknowncheats.me]_.zip";

		/// <summary>
		/// One shared client for every lookup. The 10-second timeout applies to each request, so a
		/// fully failing network lookup can take about 40 seconds.
		/// </summary>
		private static readonly HttpClient httpClient = new HttpClient
		{
			Timeout = TimeSpan.FromSeconds(10)
		};

		/// <summary>
		/// Serialized for the web panel and printed by SaveReportToFile. Lists start empty and the
		/// strings start at "Unknown", so consumers never see null for these fields.
		/// </summary>
		public class Report
		{
			public DateTime Timestamp { get; set; }
			public List<string> PlayerNicks { get; set; } = new List<string>();
			public List<CheatFileInfo> DetectedCheats { get; set; } = new List<CheatFileInfo>();
			public List<FileData> AllFiles { get; set; } = new List<FileData>();
			public List<ProfileFileData> ProfileFiles { get; set; } = new List<ProfileFileData>();
			public List<BloodyMacroData> BloodyMacros { get; set; } = new List<BloodyMacroData>();
			public string PlayerIP { get; set; } = "Unknown";
			public string PlayerCountry { get; set; } = "Unknown";
			public string ISP { get; set; } = "Unknown";
			public string City { get; set; } = "Unknown";
			public List<MouseInfo> MouseInfo { get; set; } = new List<MouseInfo>();
			public List<ProcessInfo> SuspiciousProcesses { get; set; } = new List<ProcessInfo>();
			public SystemInfo SystemInfo { get; set; } = new SystemInfo();
			public bool HasAlphaTools { get; set; }
		}

		public class FileData
		{
			public string FilePath { get; set; }
			public long Size { get; set; }
		}

		public class ProfileFileData
		{
			public string FileName { get; set; }
			public string ProfileFolder { get; set; }
			public string Content { get; set; }
		}

		public class BloodyMacroData
		{
			public string FileName { get; set; }
			public string FilePath { get; set; }
			public long Size { get; set; }
		}

		public class CheatFileInfo
		{
			public string FileName { get; set; }
			public string Location { get; set; }
			public long Size { get; set; }
			public DateTime CreationTime { get; set; }
			public DateTime LastWriteTime { get; set; }
			public DateTime LastAccessTime { get; set; }
		}

		public class MouseInfo
		{
			public string Name { get; set; }
			public string Manufacturer { get; set; }
			public string DeviceID { get; set; }
		}

		public class ProcessInfo
		{
			public string Name { get; set; }
			public int Id { get; set; }
			public DateTime StartTime { get; set; }
			public long MemoryUsage { get; set; }
		}

		public class SystemInfo
		{
			public string OSName { get; set; } = "Unknown";
			public string OSVersion { get; set; } = "Unknown";
			public string OSArchitecture { get; set; } = "Unknown";
			public string CPUName { get; set; } = "Unknown";
			public int CPUCores { get; set; }
			public int CPUThreads { get; set; }
			public long TotalMemory { get; set; }
		}

		public AntiCheatService() { }

		public async Task RunAsync(string gameFolder)
		{
			try
			{
				// Both flags must be true. If either is false, nothing is scanned, saved or sent.
				if (!AppSettings.Default.AntiCheatAgreementAccepted || !AppSettings.Default.DataCollectionConsent)
				{
					_logger.LogWarning("Anti-cheat scan skipped because required first-run consent was not accepted.");
					return;
				}

				// The {GameFolder} placeholder stays literal. The folder is appended after " | ".
				_logger.LogInformation("Starting anti-cheat scan for game folder: {GameFolder}", gameFolder);

				// Generate the initial report
				var initialReport = await GenerateReport(gameFolder);
				_logger.LogInformation("Report generated successfully");

				// Save the report to a hidden file
				string initialReportFilePath = SaveReportToFile(initialReport, "Initial");
				_logger.LogInformation("Report saved to file: {FilePath}", initialReportFilePath);

				// Send the initial report to the web panel
				if (await WebPanelIntegration.SendReportToWebPanel(initialReport))
				{
					_logger.LogInformation("Report sent to web panel");
				}
				else
				{
					_logger.LogWarning("Failed to send report to web panel");
				}

				// Start background scan for ongoing cheat detection
				StartBackgroundScan(initialReport.PlayerNicks);
				_logger.LogInformation("Background scan started");

				// Delete the initial report file after sending
				if (File.Exists(initialReportFilePath))
				{
					File.Delete(initialReportFilePath);
					_logger.LogInformation("Temporary report file deleted: {FilePath}", initialReportFilePath);
				}
			}
			catch (Exception ex)
			{
				// This call binds to the (string, Exception) overload, so {Error} stays literal
				// and the full exception follows the message.
				_logger.LogError("Error during anti-cheat scan: {Error}", ex);
			}
		}

		/// <summary>
		/// Runs each collector in turn. Every collector catches its own failures, so a partial
		/// report is still returned.
		/// </summary>
		private async Task<Report> GenerateReport(string gameFolder)
		{
			var report = new Report
			{
				Timestamp = DateTime.Now
			};

			report.AllFiles = CollectAllFiles(gameFolder);
			report.PlayerNicks = GetPlayerNicknames();
			report.ProfileFiles = CollectProfileFiles();
			report.DetectedCheats = CheckForCheats(gameFolder);
			report.BloodyMacros = CheckForBloodyMacros();
			report.HasAlphaTools = CheckForAlphaTools();

			var networkInfo = await GetNetworkInfo();
			report.PlayerIP = networkInfo.ip;
			report.PlayerCountry = networkInfo.country;
			report.ISP = networkInfo.isp;
			report.City = networkInfo.city;

			report.MouseInfo = GetMouseInfo();
			report.SuspiciousProcesses = CheckForSuspiciousProcesses();
			report.SystemInfo = GetSystemInfo();

			return report;
		}

		private async Task<(string ip, string country, string isp, string city)> GetNetworkInfo()
		{
			try
			{
				// Try multiple services to get the IP
				string ip = "Unknown";
				
				// Try ipify first
				try
				{
					// ipify returns the bare address as plain text, so only trimming is needed.
					ip = await httpClient.GetStringAsync("https://api.ipify.org");
					ip = ip.Trim();
				}
				catch (Exception ex)
				{
					_logger.LogWarning("Failed to get IP from ipify, trying alternative service: " + ex.Message);
					
					// Try another service
					try
					{
						// This service returns JSON, so the address is read from its "ip"
						// property.
						string myIpResponse = await httpClient.GetStringAsync("https://api.myip.com");
						using (JsonDocument apiIpJsonDocument = JsonDocument.Parse(myIpResponse))
						{
							var root = apiIpJsonDocument.RootElement;
							// A missing "ip" property throws and is caught below, which leaves ip
							// as "Unknown".
							ip = root.GetProperty("ip").GetString() ?? "Unknown";
						}
					}
					catch (Exception ex2)
					{
						_logger.LogWarning("Failed to get IP from alternative service: " + ex2.Message);
					}
				}

				// Retrieve more detailed IP information
				if (ip != "Unknown")
				{
					try
					{
						// Use ipapi.co first
						string ipApiResponse = await httpClient.GetStringAsync($"https://ipapi.co/{ip}/json/");
						using (JsonDocument ipApiJsonDocument = JsonDocument.Parse(ipApiResponse))
						{
							var root = ipApiJsonDocument.RootElement;
							string country = root.GetProperty("country_name").GetString() ?? "Unknown";
							// The "org" field is what gets reported as the ISP.
							string isp = root.GetProperty("org").GetString() ?? "Unknown";
							string city = root.GetProperty("city").GetString() ?? "Unknown";

							_logger.LogInformation($"Network info retrieved from ipapi.co: IP={ip}, Country={country}, ISP={isp}, City={city}");
							return (ip, country, isp, city);
						}
					}
					catch (Exception ex)
					{
						_logger.LogWarning("Failed to get location info from ipapi.co, trying ip-api.com: " + ex.Message);
						
						// Fallback to ip-api.com
						try
						{
							// The fallback uses different field names from ipapi.co ("country",
							// "isp").
							string ipApiResponse = await httpClient.GetStringAsync($"http://ip-api.com/json/{ip}");
							using (JsonDocument ipApiJsonDocument = JsonDocument.Parse(ipApiResponse))
							{
								var root = ipApiJsonDocument.RootElement;
								string country = root.GetProperty("country").GetString() ?? "Unknown";
								string isp = root.GetProperty("isp").GetString() ?? "Unknown";
								string city = root.GetProperty("city").GetString() ?? "Unknown";

								_logger.LogInformation($"Network info retrieved from ip-api.com: IP={ip}, Country={country}, ISP={isp}, City={city}");
								return (ip, country, isp, city);
							}
						}
						catch (Exception ex2)
						{
							_logger.LogWarning("Failed to get location info from ip-api.com: " + ex2.Message);
						}
					}
				}

				_logger.LogWarning("Failed to retrieve network info from all services");
				return ("Unknown", "Unknown", "Unknown", "Unknown");
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Failed to retrieve network info: " + ex.Message);
				return ("Unknown", "Unknown", "Unknown", "Unknown");
			}
		}

		private List<FileData> CollectAllFiles(string gameFolder)
		{
			var allFiles = new List<FileData>();
			try
			{
				// Recursively scan all files in the game folder
				foreach (var file in Directory.EnumerateFiles(gameFolder, "*.*", SearchOption.AllDirectories))
				{
					try
					{
						// For example, "C:\Games\BF2\mods\bf2\x.zip" under "C:\Games\BF2" becomes
						// "mods\bf2\x.zip".
						string relativePath = Path.GetRelativePath(gameFolder, file);
						long size = new FileInfo(file).Length;
						allFiles.Add(new FileData
						{
							FilePath = relativePath,
							Size = size
						});
					}
					catch (Exception ex)
					{
						_logger.LogWarning("Error processing file: " + file + ": " + ex.Message);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Error scanning game folder: " + gameFolder + ": " + ex.Message);
			}
			return allFiles;
		}

		private List<string> GetPlayerNicknames()
		{
			var nicknames = new List<string>();
			try
			{
				if (!Directory.Exists(profilesPath))
				{
					_logger.LogWarning("Profiles path does not exist: {ProfilesPath}", profilesPath);
					// Callers such as SaveReportToFile read the first entry, so the list always
					// holds at least one name.
					nicknames.Add("Unknown");
					return nicknames;
				}

				foreach (var profileFolder in Directory.EnumerateDirectories(profilesPath))
				{
					var profileCon = Path.Combine(profileFolder, "Profile.con");
					if (File.Exists(profileCon))
					{
						var lines = File.ReadAllLines(profileCon, Encoding.UTF8);
						foreach (var line in lines)
						{
							// Takes the text between the first pair of double quotes. For
							// setGamespyNick "Abc", the result is Abc.
							if (line.Contains("LocalProfile.setGamespyNick"))
							{
								// A matching line with no quote throws here. That ends the whole
								// profile loop, and nicknames already found are kept.
								string nick = line.Split('"')[1].Trim();
								// The placeholder profile name "Default" is not counted as a
								// player.
								if (!string.IsNullOrWhiteSpace(nick) && nick != "Default")
								{
									nicknames.Add(nick);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Error retrieving player nicknames: {Error}", ex.Message);
			}

			// Same guarantee as above: the list always has at least one entry.
			if (nicknames.Count == 0)
				nicknames.Add("Unknown");

			return nicknames;
		}

		/// <summary>
		/// Reads the whole text of Profile.con and Controls.con for each profile folder into the
		/// report. Any read failure stops collection, and files already read are kept.
		/// </summary>
		private List<ProfileFileData> CollectProfileFiles()
		{
			var profileFiles = new List<ProfileFileData>();
			try
			{
				if (!Directory.Exists(profilesPath))
				{
					_logger.LogWarning("Profiles path does not exist: {ProfilesPath}", profilesPath);
					return profileFiles;
				}

				foreach (var profileFolder in Directory.EnumerateDirectories(profilesPath))
				{
					var profileCon = Path.Combine(profileFolder, "Profile.con");
					var controlsCon = Path.Combine(profileFolder, "Controls.con");

					if (File.Exists(profileCon))
					{
						string content = File.ReadAllText(profileCon, Encoding.UTF8);
						profileFiles.Add(new ProfileFileData
						{
							FileName = "Profile.con",
							ProfileFolder = Path.GetFileName(profileFolder),
							Content = content
						});
					}

					if (File.Exists(controlsCon))
					{
						string content = File.ReadAllText(controlsCon, Encoding.UTF8);
						profileFiles.Add(new ProfileFileData
						{
							FileName = "Controls.con",
							ProfileFolder = Path.GetFileName(profileFolder),
							Content = content
						});
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Error collecting profile files: {Error}", ex.Message);
			}
			return profileFiles;
		}

		private bool CheckForAlphaTools()
		{
			try
			{
				// Only the presence of the folder is checked, not its contents.
				bool isAlphaTools = Directory.Exists(alphaToolsPath);
				_logger.LogInformation("AlphaTools check: {Result}", isAlphaTools ? "Detected" : "Not found");
				return isAlphaTools;
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Error checking for AlphaTools: {Error}", ex.Message);
				return false;
			}
		}

		private List<CheatFileInfo> CheckForCheats(string gameFolder)
		{
			var detectedCheats = new List<CheatFileInfo>();

			try
			{
				// First, scan all drives for cheat files
				foreach (var drive in DriveInfo.GetDrives())
				{
					try
					{
						// Skip if the drive is not ready (like CD/DVD drives without media)
						if (!drive.IsReady)
							continue;

						// Skip network drives and other non-local storage
						if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)
							continue;

						_logger.LogInformation("Scanning drive: {DriveName}", drive.Name);
						ScanDirectoryForCheats(drive.RootDirectory.FullName, detectedCheats, maxDepth: 2);
					}
					catch (Exception ex)
					{
						_logger.LogWarning("Error scanning drive {DriveName}: {Error}", drive.Name, ex.Message);
					}
				}

				// Then scan specific directories with more depth
				foreach (var directory in directoriesToScan)
				{
					if (Directory.Exists(directory))
					{
						_logger.LogInformation("Scanning directory: {Directory}", directory);
						ScanDirectoryForCheats(directory, detectedCheats, maxDepth: 3);
					}
				}

				// Finally scan the game folder
				if (Directory.Exists(gameFolder))
				{
					_logger.LogInformation("Scanning game folder: {GameFolder}", gameFolder);
					ScanDirectoryForCheats(gameFolder, detectedCheats, maxDepth: 3);
				}

				// Check running processes
				foreach (var process in Process.GetProcesses())
				{
					try
					{
						// ProcessName has no extension, so ".exe" is added to compare it against
						// the file names in knownCheats.
						string processName = process.ProcessName + ".exe";
						if (knownCheats.Any(cheat => cheat.Equals(processName, StringComparison.OrdinalIgnoreCase)))
						{
							detectedCheats.Add(new CheatFileInfo
							{
								FileName = processName,
								Location = "Running Process",
								Size = 0,
								CreationTime = DateTime.MinValue,
								LastWriteTime = DateTime.MinValue,
								LastAccessTime = DateTime.MinValue
							});
							_logger.LogWarning("Detected cheat process: {ProcessName}", processName);
						}
					}
					catch (Exception ex)
					{
						_logger.LogWarning("Error checking process {ProcessId}: {Error}", process.Id, ex.Message);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogError("Error during cheat scanning: {Error}", ex);
			}

			return detectedCheats;
		}

		// Depth-limited directory scanning method
		private static void ScanDirectoryForCheats(string directory, List<CheatFileInfo> detectedCheats, int maxDepth = 3, int currentDepth = 0)
		{
			if (currentDepth > maxDepth)
				return;

			try
			{
				// Scan files in current directory
				foreach (var file in Directory.EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly))
				{
					try
					{
						string fileName = Path.GetFileName(file);
						
						// Check against known cheats list
						bool isCheat = knownCheats.Any(cheat => 
							cheat.Equals(fileName, StringComparison.OrdinalIgnoreCase) ||
							cheat.Equals(fileName.Replace("_[unknowncheats.me]_", ""), StringComparison.OrdinalIgnoreCase));

						// Check for AlphaTools zip file specifically
						bool isAlphaToolsZip = fileName.Equals(alphaToolsZip, StringComparison.OrdinalIgnoreCase) ||
											 fileName.Replace("_[unknowncheats.me]_", "").Equals(alphaToolsZip, StringComparison.OrdinalIgnoreCase);

						// Overlapping scan roots reach the same folder more than once; each file is listed once.
						if ((isCheat || isAlphaToolsZip) && !detectedCheats.Any(c => c.FileName == fileName && string.Equals(c.Location, directory, StringComparison.OrdinalIgnoreCase)))
						{
							// Only matched files are opened for size and times, which keeps
							// unmatched files cheap.
							var fileInfo = new FileInfo(file);
							detectedCheats.Add(new CheatFileInfo
							{
								FileName = fileName,
								Location = directory,
								Size = fileInfo.Length,
								CreationTime = fileInfo.CreationTime,
								LastWriteTime = fileInfo.LastWriteTime,
								LastAccessTime = fileInfo.LastAccessTime
							});
							_logger.LogWarning("Detected cheat file: {FileName} in {Directory}", fileName, directory);
						}
					}
					catch (Exception ex)
					{
						_logger.LogWarning("Error processing file {FilePath}: {Error}", file, ex.Message);
					}
				}

				// Recursively scan subdirectories with depth limit
				foreach (var subDirectory in Directory.EnumerateDirectories(directory))
				{
					try
					{
						// Skip system directories and other directories that are unlikely to contain cheats
						var dirName = Path.GetFileName(subDirectory).ToLower();
						if (dirName == "windows" || dirName == "system32" || dirName == "syswow64" || 
							dirName == "program files" || dirName == "program files (x86)" ||
							dirName == "appdata" || dirName == "programdata")
						{
							continue;
						}

						ScanDirectoryForCheats(subDirectory, detectedCheats, maxDepth, currentDepth + 1);
					}
					catch (Exception ex)
					{
						_logger.LogWarning("Error scanning subdirectory {Subdirectory}: {Error}", subDirectory, ex.Message);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Error scanning directory {Directory}: {Error}", directory, ex.Message);
			}
		}

		private List<BloodyMacroData> CheckForBloodyMacros()
		{
			var detectedMacros = new List<BloodyMacroData>();

			try
			{
				foreach (var bloodyPath in bloodyPaths)
				{
					if (Directory.Exists(bloodyPath))
					{
						foreach (var extension in bloodyFileExtensions)
						{
							// Each extension is searched with no depth limit. A folder reachable
							// from two listed paths, such as WorkShop8 and its Profiles subfolder,
							// is searched twice, but each file is listed once.
							var files = Directory.EnumerateFiles(bloodyPath, extension, SearchOption.AllDirectories);
							foreach (var file in files.Where(f => !detectedMacros.Any(m => string.Equals(m.FilePath, f, StringComparison.OrdinalIgnoreCase))))
							{
								try
								{
									string fileName = Path.GetFileName(file);
									long fileSize = new FileInfo(file).Length;
									detectedMacros.Add(new BloodyMacroData
									{
										FileName = fileName,
										FilePath = file,
										Size = fileSize
									});
									_logger.LogInformation("Detected Bloody macro: {FileName} in {Path}", fileName, file);
								}
								catch (Exception ex)
								{
									_logger.LogWarning("Error processing Bloody macro file {FilePath}: {Error}", file, ex.Message);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Error checking for Bloody macros: {Error}", ex.Message);
			}

			return detectedMacros;
		}

		private List<MouseInfo> GetMouseInfo()
		{
			var mouseDevices = new List<MouseInfo>();
			try
			{
				using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PointingDevice"))
				{
					// One entry per pointing device that WMI reports, with null properties shown
					// as "Unknown".
					foreach (ManagementObject obj in searcher.Get())
					{
						var name = obj["Name"]?.ToString() ?? "Unknown";
						var manufacturer = obj["Manufacturer"]?.ToString() ?? "Unknown";
						var deviceId = obj["DeviceID"]?.ToString() ?? "Unknown";

						mouseDevices.Add(new MouseInfo
						{
							Name = name,
							Manufacturer = manufacturer,
							DeviceID = deviceId
						});
						_logger.LogInformation("Detected mouse: {Name}, Manufacturer: {Manufacturer}", name, manufacturer);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Error retrieving mouse info: {Error}", ex.Message);
				mouseDevices.Add(new MouseInfo
				{
					Name = "Unknown",
					Manufacturer = "Unknown",
					DeviceID = "Unknown"
				});
			}
			// Same as the catch above: the list always has at least one entry.
			if (mouseDevices.Count == 0)
			{
				mouseDevices.Add(new MouseInfo
				{
					Name = "Unknown",
					Manufacturer = "Unknown",
					DeviceID = "Unknown"
				});
			}
			return mouseDevices;
		}

		// Check for suspicious processes
		private List<ProcessInfo> CheckForSuspiciousProcesses()
		{
			var detectedProcesses = new List<ProcessInfo>();
			try
			{
				foreach (var process in Process.GetProcesses())
				{
					try
					{
						string processName = process.ProcessName;
						if (suspiciousProcesses.Any(p => p.Equals(processName, StringComparison.OrdinalIgnoreCase)))
						{
							detectedProcesses.Add(new ProcessInfo
							{
								Name = processName,
								Id = process.Id,
								StartTime = process.StartTime,
								MemoryUsage = process.WorkingSet64
							});
							_logger.LogWarning("Detected suspicious process: {ProcessName} (PID: {ProcessId})", processName, process.Id);
						}
					}
					catch (Exception ex)
					{
						_logger.LogWarning("Error checking process {ProcessId}: {Error}", process.Id, ex.Message);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Error checking suspicious processes: {Error}", ex.Message);
			}
			return detectedProcesses;
		}

		// Retrieve system information
		private SystemInfo GetSystemInfo()
		{
			var info = new SystemInfo();
			try
			{
				// OS Information
				using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
				{
					// If WMI returns several objects, the last one wins.
					foreach (ManagementObject obj in searcher.Get())
					{
						info.OSName = obj["Caption"]?.ToString() ?? "Unknown";
						info.OSVersion = obj["Version"]?.ToString() ?? "Unknown";
						info.OSArchitecture = obj["OSArchitecture"]?.ToString() ?? "Unknown";
					}
				}

				// CPU Information
				using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor"))
				{
					// On a machine with more than one processor, only the last socket's name and
					// counts are kept.
					foreach (ManagementObject obj in searcher.Get())
					{
						info.CPUName = obj["Name"]?.ToString() ?? "Unknown";
						// A null property becomes 0 rather than throwing.
						info.CPUCores = Convert.ToInt32(obj["NumberOfCores"] ?? 0);
						info.CPUThreads = Convert.ToInt32(obj["NumberOfLogicalProcessors"] ?? 0);
					}
				}

				// Memory Information
				using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory"))
				{
					long totalMemory = 0;
					foreach (ManagementObject obj in searcher.Get())
					{
						// Capacity is in bytes and is summed over all memory modules. For example,
						// two 8 GiB sticks give 17179869184.
						totalMemory += Convert.ToInt64(obj["Capacity"] ?? 0);
					}
					info.TotalMemory = totalMemory;
				}

				_logger.LogInformation("System info retrieved: OS={OSName}, CPU={CPUName}, Memory={TotalMemory} bytes", 
					info.OSName, info.CPUName, info.TotalMemory);
			}
			catch (Exception ex)
			{
				_logger.LogWarning("Error retrieving system info: {Error}", ex.Message);
			}
			return info;
		}

		// Helper method to save report to a hidden file
		private string SaveReportToFile(Report report, string reportType)
		{
			// Extract player nickname (use first nickname if multiple)
			string playerName = report.PlayerNicks.Count > 0 ? report.PlayerNicks[0] : "Unknown";
			// Sanitize nickname to avoid invalid filename characters
			playerName = string.Join("_", playerName.Split(Path.GetInvalidFileNameChars()));
			// Generate timestamp
			string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
			// Create file name
			string fileName = $"Report_{reportType}_{playerName}_{timestamp}.txt";
			// Save to temporary directory
			string tempDir = Path.GetTempPath();
			// The file is returned even if writing fails, so callers check that it exists before
			// deleting it.
			string filePath = Path.Combine(tempDir, fileName);

			try
			{
				using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
				{
					writer.WriteLine($"PelneRex AntiCheat Report ({report.Timestamp:yyyy-MM-dd HH:mm:ss}) - {reportType} Scan");
					writer.WriteLine();

					writer.WriteLine($"Player Nicknames: {string.Join(", ", report.PlayerNicks)}");
					writer.WriteLine($"IP Address: {report.PlayerIP} (Country: {report.PlayerCountry}, City: {report.City}, ISP: {report.ISP})");
					writer.WriteLine();

					writer.WriteLine("System Information:");
					writer.WriteLine($"OS: {report.SystemInfo.OSName} {report.SystemInfo.OSVersion} ({report.SystemInfo.OSArchitecture})");
					writer.WriteLine($"CPU: {report.SystemInfo.CPUName}");
					writer.WriteLine($"Cores: {report.SystemInfo.CPUCores}, Threads: {report.SystemInfo.CPUThreads}");
					// Integer division by 1073741824 rounds down, so 17179869184 bytes shows as 16
					// and 8.5 GiB shows as 8.
					writer.WriteLine($"Memory: {report.SystemInfo.TotalMemory / (1024 * 1024 * 1024)} GB");
					writer.WriteLine();

					writer.WriteLine("Mouse Information:");
					foreach (var mouse in report.MouseInfo)
					{
						writer.WriteLine($"- Name: {mouse.Name}, Manufacturer: {mouse.Manufacturer}, DeviceID: {mouse.DeviceID}");
					}
					writer.WriteLine();

					writer.WriteLine("Detected Cheats:");
					if (report.DetectedCheats.Count > 0)
					{
						foreach (var cheat in report.DetectedCheats)
						{
							writer.WriteLine($"- {cheat.FileName} (Location: {cheat.Location})");
							writer.WriteLine($"  Size: {cheat.Size} bytes");
							writer.WriteLine($"  Created: {cheat.CreationTime:yyyy-MM-dd HH:mm:ss}");
							writer.WriteLine($"  Modified: {cheat.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
							writer.WriteLine($"  Last Accessed: {cheat.LastAccessTime:yyyy-MM-dd HH:mm:ss}");
						}
					}
					else
					{
						writer.WriteLine("None");
					}
					writer.WriteLine();

					writer.WriteLine("Suspicious Processes:");
					if (report.SuspiciousProcesses.Count > 0)
					{
						foreach (var process in report.SuspiciousProcesses)
						{
							writer.WriteLine($"- {process.Name} (PID: {process.Id})");
							writer.WriteLine($"  Start Time: {process.StartTime:yyyy-MM-dd HH:mm:ss}");
							// Working set divided by 1048576 and rounded down. For example,
							// 52428800 bytes shows as 50.
							writer.WriteLine($"  Memory Usage: {process.MemoryUsage / (1024 * 1024)} MB");
						}
					}
					else
					{
						writer.WriteLine("None");
					}
					writer.WriteLine();

					writer.WriteLine($"AlphaTools: {(report.HasAlphaTools ? "Detected" : "Not found")}");
					writer.WriteLine();

					writer.WriteLine("Profile Files:");
					foreach (var profile in report.ProfileFiles)
					{
						// Length is a count of characters in the decoded text, not bytes on disk.
						writer.WriteLine($"- {profile.ProfileFolder}/{profile.FileName} (Size: {profile.Content.Length} characters)");
						writer.WriteLine("Content:");
						writer.WriteLine(profile.Content);
						writer.WriteLine("---");
					}
					writer.WriteLine();

					writer.WriteLine("Bloody Macros:");
					if (report.BloodyMacros.Count > 0)
					{
						foreach (var macro in report.BloodyMacros)
						{
							writer.WriteLine($"- {macro.FileName} (Path: {macro.FilePath}, Size: {macro.Size} bytes)");
						}
					}
					else
					{
						writer.WriteLine("No Bloody macros found.");
					}
					writer.WriteLine();

					writer.WriteLine($"Total Game Files: {report.AllFiles.Count}");
				}

				// Set file as hidden
				File.SetAttributes(filePath, File.GetAttributes(filePath) | FileAttributes.Hidden);
				_logger.LogInformation("Report saved to: {FilePath}", filePath);
			}
			catch (Exception ex)
			{
				_logger.LogError("Error saving report to file {0}: {1}", filePath, ex.Message);
			}

			return filePath;
		}

		// Background scan for ongoing cheat detection
		private void StartBackgroundScan(List<string> playerNicks)
		{
			// Runs once on the thread pool and is not awaited. Exceptions are caught inside,
			// because nothing else observes this task.
			Task.Run(async () =>
			{
				try
				{
					// Only nicknames and cheat files are filled in. The other fields keep their
					// defaults of empty lists and "Unknown".
					var report = new Report
					{
						Timestamp = DateTime.Now,
						PlayerNicks = playerNicks,
						DetectedCheats = new List<CheatFileInfo>()
					};

					// Perform background scan for cheats
					foreach (var directory in directoriesToScan)
					{
						if (Directory.Exists(directory))
						{
							ScanDirectoryForCheats(directory, report.DetectedCheats, maxDepth: 3);
						}
					}

					// If cheats are detected, generate and send a report
					if (report.DetectedCheats.Count > 0)
					{
						string reportFilePath = SaveReportToFile(report, "Background");
						if (await WebPanelIntegration.SendReportToWebPanel(report))
						{
							_logger.LogInformation("Background report sent to web panel");
						}
						else
						{
							_logger.LogWarning("Failed to send background report to web panel");
						}

						// Delete the background report file after sending
						if (File.Exists(reportFilePath))
						{
							File.Delete(reportFilePath);
							_logger.LogInformation("Background report file deleted: {FilePath}", reportFilePath);
						}
					}
				}
				catch (Exception ex)
				{
					_logger.LogError("Error during background scan: {Error}", ex);
				}
			});
		}

		// Initialize logger
		private static SimpleLogger CreateLogger()
		{
			return new SimpleLogger();
		}
	}
}
