/*
 * Finds the game's install directory, reads the player's nickname from local profile files, and
 * checks that nickname against an HTML ban list page. The install path is cached as JSON in a
 * folder under the user's Documents. FindBF2Installation tries the cache first, which
 * GetSavedBF2Path accepts only while BF2.exe still exists there. Otherwise it scans fixed drives
 * and saves the first hit. The constructor runs this lookup once and ignores any errors.
 * GetPlayerNickname stores the nickname it finds in a separate config file, CheckBanStatus fetches
 * and parses the ban page through a shared HttpClient, and TestBanStatus returns simulated results
 * without any network access.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Management;
using System.Windows.Interop;
using System.Windows;
using System.Web;
using HtmlAgilityPack;

namespace EvnoRex
{
    public class ProfileManager
    {
        /// <summary>
        /// The default ban list address, used only when the EVNOREX_BANLIST_URL environment
        /// variable is not set.
        /// </summary>
        private const string BANLIST_URL = "http://bf2.gamestats.example/stats/?go=banlist&p=srv1";
        /// <summary>
        /// A relative path, so it resolves against the process's current working directory, not the
        /// Documents config folder.
        /// </summary>
        private const string CONFIG_FILE = "launcher_config.json";
        private const string BF2_CONFIG_FOLDER = "EvnoRex";
        /// <summary>
        /// This file lives inside the Documents config folder and holds GamePath and SavedDate.
        /// </summary>
        private const string BF2_PATH_FILE = "bf2_path.json";

        /// <summary>
        /// One client per manager, reused by every CheckBanStatus call.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Entries are relative to each drive root. Drives form the outer loop, so a late entry
        /// that matches on C:\ wins over the first entry matching on D:\. Within a single drive,
        /// earlier entries take priority.
        /// </summary>
        private readonly string[] POSSIBLE_BF2_PATHS = new[]
        {
            @"Program Files (x86)\Origin Games\Battlefield 2",  // Origin (приоритетный путь)
            @"Program Files (x86)\Origin Games\Battlefield 2 Complete Collection",  // Origin Complete Collection
            @"Program Files (x86)\EA GAMES\Battlefield 2",      // Стандартный путь 64-bit
            @"Program Files\EA GAMES\Battlefield 2",            // Стандартный путь 32-bit
            @"Program Files (x86)\EA GAMES\Battlefield 2 Complete Collection", // Complete Collection 64-bit
            @"Program Files\EA GAMES\Battlefield 2 Complete Collection",       // Complete Collection 32-bit
            @"Program Files (x86)\Battlefield 2",
            @"Program Files\Battlefield 2",
            @"Games\Battlefield 2",
            @"Games\Battlefield 2 Complete Collection",
            @"Battlefield 2",
            @"Battlefield 2 Complete Collection",
            @"cronos\Battlefield 2"
        };

        /// <summary>
        /// The constructor discards FindBF2Installation's return value. Its lasting effect is the
        /// saved path file. Errors are swallowed so that construction succeeds even if Documents is
        /// not writable.
        /// </summary>
        public ProfileManager()
        {
            _httpClient = new HttpClient();

            // Автоматически находим и сохраняем путь к BF2 при инициализации
            try
            {
                GetConfigFolder(); // Это создаст папку если её нет
                FindBF2Installation();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns Documents\EvnoRex and creates it when missing. Unlike most methods here, it lets
        /// exceptions reach the caller.
        /// </summary>
        private string GetConfigFolder()
        {
            try
            {
                // Сохраняем в папке пользователя в Документах
                var userDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var configFolder = Path.Combine(userDocuments, BF2_CONFIG_FOLDER);
                
                if (!Directory.Exists(configFolder))
                {
                    Directory.CreateDirectory(configFolder);
                }
                
                return configFolder;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Overwrites the file with the given path and the current local time. Write failures are
        /// silently ignored, so callers cannot tell whether the save worked.
        /// </summary>
        public void SaveBF2Path(string path)
        {
            try
            {
                var configFolder = GetConfigFolder();
                var bf2Config = Path.Combine(configFolder, BF2_PATH_FILE);
                
                var pathData = new
                {
                    GamePath = path,
                    SavedDate = DateTime.Now
                };
                
                var json = JsonSerializer.Serialize(pathData, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(bf2Config, json, Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null when the file is missing or unreadable, GamePath is empty, or BF2.exe no
        /// longer exists at that path. A stale cache therefore falls through to a fresh drive scan.
        /// </summary>
        public string GetSavedBF2Path()
        {
            try
            {
                var configFolder = GetConfigFolder();
                var bf2Config = Path.Combine(configFolder, BF2_PATH_FILE);
                
                if (File.Exists(bf2Config))
                {
                    var json = File.ReadAllText(bf2Config);
                    // Deserializing to dynamic yields a JsonElement. GetProperty is then resolved
                    // at runtime, and a missing GamePath throws into the catch below, which leads
                    // to null.
                    var configData = JsonSerializer.Deserialize<dynamic>(json);
                    var savedPath = configData.GetProperty("GamePath").GetString();
                    
                    // Проверяем что файл существует по сохраненному пути
                    if (!string.IsNullOrEmpty(savedPath))
                    {
                        var bf2ExePath = Path.Combine(savedPath, "BF2.exe");
                        if (File.Exists(bf2ExePath))
                        {
                            return savedPath;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return null;
        }

        public string FindBF2Installation()
        {
            // Сначала проверяем сохраненный путь
            var savedPath = GetSavedBF2Path();
            if (!string.IsNullOrEmpty(savedPath))
            {
                return savedPath;
            }

            // Получаем все логические диски
            var drives = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed) // Только фиксированные диски
                .Select(d => d.Name)
                .ToList();

            // Проверяем известные пути на всех дисках
            foreach (var drive in drives)
            {
                foreach (var possiblePath in POSSIBLE_BF2_PATHS)
                {
                    // Drive C:\ with entry X gives C:\X\BF2.exe. When that file exists,
                    // GetDirectoryName returns C:\X, which is then saved and returned.
                    var fullPath = Path.Combine(drive, possiblePath, "BF2.exe");
                    if (File.Exists(fullPath))
                    {
                        var directory = Path.GetDirectoryName(fullPath);
                        SaveBF2Path(directory); // Сохраняем найденный путь
                        return directory;
                    }
                }
            }

            // No drive and entry pair contained the executable. Nothing is saved, so the next call
            // scans again.
            return null;
        }

        /// <summary>
        /// Searches the profiles folder recursively and returns the first nickname, in
        /// Directory.GetFiles order, that is not "Default". Returns null when the folder, the files
        /// or a matching line are missing. Any exception is rethrown wrapped, with the original
        /// kept as the inner exception.
        /// </summary>
        public async Task<string> GetPlayerNickname()
        {
            try
            {
                // Папка профилей BF2
                var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                var profilesPath = Path.Combine(documentsPath, "Battlefield 2", "Profiles");

                if (!Directory.Exists(profilesPath))
                {
                    return null;
                }

                // Ищем файл Profile.con
                var profileFiles = Directory.GetFiles(profilesPath, "Profile.con", SearchOption.AllDirectories);
                if (!profileFiles.Any())
                {
                    return null;
                }

                // Перебираем найденные файлы
                foreach (var profileFile in profileFiles)
                {
                    var content = await File.ReadAllTextAsync(profileFile);
                    
                    // Ищем строку с никнеймом
                    var match = Regex.Match(content, @"LocalProfile\.setGamespyNick\s+""([^""]+)""");
                    if (match.Success)
                    {
                        // The comparison with "Default" is case-sensitive, so a nickname such as
                        // "default" would be accepted and saved.
                        var nickname = match.Groups[1].Value;
                        
                        // Пропускаем дефолтный профиль
                        if (nickname != "Default")
                        {
                            // Сохраняем никнейм в конфиг
                            await SaveNickname(nickname);
                            return nickname;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Ошибка при получении никнейма: {ex.Message}", ex);
            }

            return null;
        }

        /// <summary>
        /// Replaces the whole config file with just the Nickname key. Errors are swallowed so that
        /// a failed save does not stop GetPlayerNickname from returning the name.
        /// </summary>
        private async Task SaveNickname(string nickname)
        {
            try
            {
                var config = new { Nickname = nickname };
                var jsonString = JsonSerializer.Serialize(config);
                await File.WriteAllTextAsync(CONFIG_FILE, jsonString, Encoding.UTF8);
            }
            catch (Exception)
            {
            }
        }

        public async Task<BanInfo> CheckBanStatus(string nickname)
        {
            // An empty or null nickname is reported as not banned without making a network
            // request.
            if (string.IsNullOrEmpty(nickname))
            {
                return new BanInfo { IsBanned = false };
            }

            try
            {
                // The environment variable, when set, takes precedence over the built-in address.
                // HTTP failures reach the wrapping catch below.
                var response = await _httpClient.GetStringAsync(Environment.GetEnvironmentVariable("EVNOREX_BANLIST_URL") ?? BANLIST_URL);

                // Используем HtmlAgilityPack для парсинга HTML
                var doc = new HtmlDocument();
                doc.LoadHtml(response);

                // Ищем таблицу с классом "stat sortable"
                var table = doc.DocumentNode.SelectSingleNode("//table[@width='100%'][@class='zeroborders']//table[@class='stat sortable']");

                // The XPath matches only a table whose class is exactly "stat sortable", nested in
                // a full-width "zeroborders" table. If the page layout differs, the result is not
                // banned rather than an error.
                if (table == null)
                {
                    return new BanInfo { IsBanned = false };
                }

                // Ищем строки таблицы
                var bodyRows = table.SelectNodes(".//tr");
                // In HtmlAgilityPack, SelectNodes returns null when nothing matches, so both the
                // null case and the empty case are checked.
                if (bodyRows == null || !bodyRows.Any())
                {
                    return new BanInfo { IsBanned = false };
                }

                // Пропускаем первую строку (заголовки) и проверяем никнеймы
                var dataRows = bodyRows.Skip(1);

                // The first row is skipped as the header.
                foreach (var row in dataRows)
                {
                    var cells = row.SelectNodes(".//td");
                    // Rows with fewer than five cells are ignored. The cells are read in order as
                    // nickname, date, admin, reason and duration.
                    if (cells != null && cells.Count >= 5)
                    {
                        // InnerText already drops real tags. Decoding can produce new ones, so the
                        // regex strips anchors afterwards. For example, &lt;a
                        // href=x&gt;Nick&lt;/a&gt; decodes to <a href=x>Nick</a> and is reduced to
                        // Nick.
                        var banNickname = cells[0].InnerText.Trim();

                        // Декодируем HTML entities и HTML ссылки
                        banNickname = System.Web.HttpUtility.HtmlDecode(banNickname).Trim();

                        // Удаляем HTML теги типа <a href="...">никнейм</a>
                        banNickname = System.Text.RegularExpressions.Regex.Replace(banNickname, @"<a[^>]*>|</a>", "").Trim();


                        // Matching ignores case, and the first matching row wins.
                        if (string.Equals(banNickname, nickname, StringComparison.OrdinalIgnoreCase))
                        {
                            return new BanInfo
                            {
                                Nick = banNickname,
                                Date = System.Web.HttpUtility.HtmlDecode(cells[1].InnerText.Trim()),
                                Admin = System.Web.HttpUtility.HtmlDecode(cells[2].InnerText.Trim()),
                                Reason = System.Web.HttpUtility.HtmlDecode(cells[3].InnerText.Trim()),
                                Duration = System.Web.HttpUtility.HtmlDecode(cells[4].InnerText.Trim()),
                                IsBanned = true
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps both network and parsing failures, keeping the original exception as the
                // inner exception.
                throw new Exception($"Ошибка при проверке бана: {ex.Message}", ex);
            }

            // Reached when no row matches the nickname.
            return new BanInfo { IsBanned = false };
        }

        /// <summary>
        /// Тестовый метод для проверки функционала баннера
        /// </summary>
        public async Task<BanInfo> TestBanStatus(string nickname)
        {
            // Пустой никнейм не проверяем на бан
            if (string.IsNullOrEmpty(nickname))
            {
                return new BanInfo { IsBanned = false };
            }

            // Симулируем забаненного пользователя
            if (nickname.ToLower().Contains("test") || nickname.ToLower().Contains("ban"))
            {
                // Any nickname containing "test" or "ban" in any case, such as "Contest" or
                // "Banshee", gets a ban stamped with the current time. The method awaits nothing,
                // so it completes synchronously.
                return new BanInfo
                {
                    Nick = nickname,
                    Date = DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                    Admin = "TestAdmin",
                    Reason = "Тестовый бан для проверки системы апелляций",
                    Duration = "1 день",
                    IsBanned = true
                };
            }

            return new BanInfo { IsBanned = false };
        }
    }
}
