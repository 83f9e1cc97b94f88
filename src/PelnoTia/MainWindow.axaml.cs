/*
 * Runs the launcher's main window, from the server list through checking and downloading a modpack
 * client to starting the game. It loads a server list from the API and builds one clickable card
 * per server, and clicking a card sets SelectedServer. The launch button calls StartMinecraft,
 * which calls EnsureClientAsync; that installs Java through EnsureJavaAsync, compares SHA-256
 * hashes of local files with the server's list, and downloads and unpacks the client zip when any
 * file differs. StartMinecraft then builds a classpath from the version JSON inheritance chain and
 * starts a java process whose output goes to the log. The fields _isLaunching and
 * _minecraftProcess together block a second launch, and _accountSettings supplies folders,
 * nickname, memory and game options, reloaded when the settings view closes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using PelnoTia.models;
using PelnoTia.services;

namespace PelnoTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Launcher-level settings, read once in the constructor and kept apart from the account
        /// and game settings in _accountSettings.
        /// </summary>
        private LauncherSettings _settings;
        /// <summary>
        /// Supplies LauncherFolder, Nickname, RamMb, Fullscreen and AutoConnect;
        /// SettingsView_CloseRequested replaces it, so each later launch reads the saved values.
        /// </summary>
        private AppSettings _accountSettings;
        /// <summary>
        /// Stays null until a server card is released under the pointer; StartMinecraft refuses to
        /// launch while it is null.
        /// </summary>
        public ServerInfo? SelectedServer { get; set; }
        public string? PlayerNickname { get; private set; }
        /// <summary>
        /// The running game process; while it is non-null and not exited a new launch is refused,
        /// and its Exited handler sets it back to null.
        /// </summary>
        private Process? _minecraftProcess;
        /// <summary>
        /// Built from Config.ApiUrl with the servers endpoint appended; LoadServersAsync reads the
        /// card list through it.
        /// </summary>
        private readonly ServerApiService _apiService = new(Config.ApiUrl + "/api/servers");
        public ObservableCollection<ServerInfo> Servers { get; set; } = new();
        /// <summary>
        /// Set while StartMinecraft is preparing a launch and reset on every return and catch path,
        /// so a second click during checks or downloads only shows a notice.
        /// </summary>
        private bool _isLaunching;
        /// <summary>
        /// Static, so every window instance shares one lock around the append to launcher.log,
        /// including appends from process output handlers on worker threads.
        /// </summary>
        private static readonly object _logLock = new();

        public MainWindow()
        {
            InitializeComponent();
            _settings = SettingsService.Load(); 
            // The task is not awaited, so the constructor goes on while the server list is still
            // loading; its errors are caught and logged inside LoadServersAsync.
            LoadServersAsync();
            LaunchButton.Click += LaunchButton_Click;
            _accountSettings = AppSettings.Load();
            // Falls back to the fixed name "Игрок" when no nickname has been saved, and the
            // profile text shows the same value.
            PlayerNickname = _accountSettings.Nickname ?? "Игрок";
            ProfileNameText.Text = PlayerNickname;
            _isLaunching = false;
        }

        /// <summary>
        /// Turns a path key from the hash list into a path under gameDir. All leading dots and
        /// slashes are removed and forward slashes become the platform separator. Example:
        /// "./mods/a.jar" becomes "mods/a.jar", then "mods\a.jar" on Windows, then
        /// gameDir\mods\a.jar. With an empty gameDir it returns just the cleaned relative path,
        /// which the folder cleanup step relies on.
        /// </summary>
        private string GetLocalFilePath(string relativePath, string gameDir)
        {
            var cleanPath = relativePath
                .TrimStart('.', '/', '\\')
                .Replace('/', Path.DirectorySeparatorChar);

            return Path.Combine(gameDir, cleanPath);
        }
        /// <summary>
        /// Contains no await, so it runs to the end on the caller's thread. Each line gets a local
        /// timestamp and goes to the console and then to LauncherFolder/logs/launcher.log. Any
        /// failure, such as a missing folder setting or a locked file, is written to the console
        /// only, so callers never see an exception from logging.
        /// </summary>
        private async Task AppendLogAsync(string text)
        {
            try
            {
                var logsDir = Path.Combine(_accountSettings.LauncherFolder, "logs");
                Directory.CreateDirectory(logsDir);

                var logFile = Path.Combine(logsDir, "launcher.log");
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}";

                Console.WriteLine(line);
                // The lock keeps lines from concurrent callers, such as stdout and stderr handlers
                // of the game, from being appended at the same moment.
                lock (_logLock) File.AppendAllText(logFile, line);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[LOG ERROR] " + ex.Message);
            }
        }
        /// <summary>
        /// Streams the whole file through SHA-256 and returns 64 lowercase hex characters without
        /// the dashes BitConverter inserts; it throws if the file cannot be opened, which the
        /// caller treats as a damaged file.
        /// </summary>
        private string ComputeFileHash(string path)
        {
            using var sha256 = SHA256.Create();
            using var fs = File.OpenRead(path);

            return BitConverter
                .ToString(sha256.ComputeHash(fs))
                .Replace("-", "")
                .ToLowerInvariant();
        }
        /// <summary>
        /// Returns true when the client in serverGameDir matches the server's hash list, or after
        /// it has been downloaded and unpacked again. The order is: Java, then the hash list, then
        /// a parallel check, then either an early return or download, cleanup of client folders and
        /// extraction. Any exception at any step ends in the catch, which shows a notification,
        /// logs the full exception and returns false, so StartMinecraft stops.
        /// </summary>
        private async Task<bool> EnsureClientAsync(string serverGameDir, string minecraftVersion)
        {
            try
            {
                // Set directly because the method is entered from the click path on the UI thread
                // and this runs before the first await.
                StatusPanel.IsVisible = true;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    StatusText.Text = "Проверка Java...";
                    DownloadProgressBar.Maximum = 100;
                    DownloadProgressBar.Value = 0;
                });

                // Java comes first, so a failed Java download aborts the client check and is
                // reported through the same catch as a download error.
                await EnsureJavaAsync(minecraftVersion);
                await AppendLogAsync("JAVA");

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    StatusText.Text = "Получение списка файлов...";
                    DownloadProgressBar.Value = 0;
                });

                // Both the zip and the hash list are addressed by the selected server's ModPack
                // name, so servers sharing a ModPack share one client.
                var zipUrl =
                    Config.ApiUrl +
                    "/api/client/" +
                    SelectedServer.ModPack +
                    "/client.zip";

                var hashUrl =
                    Config.ApiUrl +
                    "/api/client/" +
                    SelectedServer.ModPack +
                    "/client_hash.json";

                using var client = new HttpClient();
                // The ten-minute timeout covers the whole client zip download made with this same
                // client later on.
                client.Timeout = TimeSpan.FromMinutes(10);

                var responseJson =
                    await client.GetStringAsync(hashUrl);

                // The JSON is read as a flat map from a relative file path to its expected SHA-256
                // hex string.
                var hashes =
                    JsonSerializer.Deserialize<Dictionary<string, string>>(responseJson);

                if (hashes == null || hashes.Count == 0)
                {
                    // A missing or empty map is treated as an error, so no client is accepted or
                    // downloaded without a list to check against.
                    throw new Exception(
                        "Не удалось получить список хешей клиента.");
                }

                // =========================
                // ПРОПУСК ПРОВЕРКИ В DEBUG
                // =========================

                if (Config.Debug)
                {
                    // In debug mode the method returns true right after fetching the hashes, with
                    // no check and no download, and the files on disk are used as they are.
                    await AppendLogAsync(
                        "[DEBUG] Режим отладки активен. Проверка целостности файлов пропущена.");

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        StatusText.Text =
                            "Режим отладки: проверка пропущена";

                        DownloadProgressBar.Value = 100;

                        StatusPanel.IsVisible = false;
                    });

                    return true;
                }

                // =========================
                // ПРОВЕРКА ЦЕЛОСТНОСТИ
                // =========================

                var totalFiles = hashes.Count;
                // Incremented with Interlocked because up to six checks finish at the same time;
                // each task gets its own distinct completion number.
                var checkedFiles = 0;
                // Any task that finds a missing, unreadable or changed file sets this, and a
                // single bad file causes the whole client to be downloaded again.
                var needsDownload = false;

                // At most six files are hashed at the same time through the semaphore below.
                var maxParallelChecks = 6;

                using var semaphore =
                    new SemaphoreSlim(maxParallelChecks);

                // A concurrent bag because tasks add to it in parallel; the order of the logged
                // problems does not follow the order of the hash list.
                var invalidFiles =
                    new ConcurrentBag<string>();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    StatusText.Text =
                        $"Проверка клиента... 0/{totalFiles}";

                    DownloadProgressBar.Maximum = 100;
                    DownloadProgressBar.Value = 0;
                });

                // Creates one task per hash entry at once and waits for all of them; the semaphore
                // limits how many get past WaitAsync.
                await Task.WhenAll(
                    hashes.Select(async kv =>
                    {
                        // The wait comes before the try so that the finally block releases only a
                        // slot that was actually taken.
                        await semaphore.WaitAsync();

                        try
                        {
                            var relative = kv.Key;
                            var expectedHash = kv.Value;

                            var localFile =
                                GetLocalFilePath(
                                    relative,
                                    serverGameDir);

                            // A missing file is recorded and the task ends early; the finally
                            // block still counts it and releases the slot.
                            if (!File.Exists(localFile))
                            {
                                invalidFiles.Add(
                                    "Файл отсутствует: " + localFile);

                                needsDownload = true;

                                return;
                            }

                            string localHash;

                            try
                            {
                                // Hashing runs on the thread pool so large files do not block the
                                // UI thread while the window stays responsive.
                                localHash =
                                    await Task.Run(() =>
                                        ComputeFileHash(localFile));
                            }
                            catch (Exception ex)
                            {
                                invalidFiles.Add(
                                    "Ошибка проверки файла: " +
                                    localFile +
                                    $" ({ex.Message})");

                                needsDownload = true;

                                return;
                            }

                            // Compared ignoring case, so a hash list written in uppercase hex
                            // still matches the lowercase local hash.
                            if (!string.Equals(
                                    localHash,
                                    expectedHash,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                invalidFiles.Add(
                                    $"Файл повреждён или изменён: {localFile} " +
                                    $"(ожидалось: {expectedHash}, " +
                                    $"получено: {localHash})");

                                needsDownload = true;
                            }
                        }
                        finally
                        {
                            // Runs for every entry, including early returns, so the count always
                            // reaches totalFiles once all tasks finish.
                            var completed =
                                Interlocked.Increment(
                                    ref checkedFiles);

                            // Released before the UI update so another file can start hashing
                            // while progress is being posted.
                            semaphore.Release();

                            // Обновляем UI не на каждый файл,
                            // а группой, чтобы не лагал лаунчер

                            if (completed % 10 == 0 ||
                                completed == totalFiles)
                            {
                                // Progress is posted every tenth file and for the last one.
                                // Example: completed 40 of totalFiles 370 gives 40/370*100 = 10.8,
                                // cast to 10 percent.
                                var progressPercent =
                                    (int)((completed / (double)totalFiles) * 100);

                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    DownloadProgressBar.Value =
                                        progressPercent;

                                    StatusText.Text =
                                        $"Проверка клиента... " +
                                        $"{completed}/{totalFiles} " +
                                        $"({progressPercent}%)";
                                });
                            }
                        }

                    })
                );

                // Problems are logged only after every check has finished, one line each.
                foreach (var invalidFile in invalidFiles)
                {
                    await AppendLogAsync(invalidFile);
                }

                // ==========================
                // КЛИЕНТ УЖЕ АКТУАЛЕН
                // ==========================

                if (!needsDownload)
                {
                    // Nothing differed, so the existing client is used and no download happens.
                    await AppendLogAsync(
                        "Клиент для " +
                        SelectedServer.Name +
                        " уже актуален.");

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        StatusText.Text =
                            "Клиент актуален";

                        DownloadProgressBar.Value = 100;
                    });

                    // The short pause leaves the "up to date" text and the full bar visible before
                    // the panel hides.
                    await Task.Delay(150);

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        StatusPanel.IsVisible = false;
                        DownloadProgressBar.Value = 0;
                    });

                    return true;
                }

                // ==========================
                // СКАЧИВАНИЕ ZIP
                // ==========================

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    StatusText.Text =
                        "Скачивание клиента...";

                    DownloadProgressBar.Maximum = 100;
                    DownloadProgressBar.Value = 0;
                    StatusPanel.IsVisible = true;
                });

                // The temporary zip is named from ModPack and Version in the system temp folder;
                // an old copy is deleted first and any delete failure is ignored.
                var tmpZip =
                    Path.Combine(
                        Path.GetTempPath(),
                        SelectedServer.ModPack +
                        "_" +
                        SelectedServer.Version +
                        "_client.zip");

                if (File.Exists(tmpZip))
                {
                    try
                    {
                        File.Delete(tmpZip);
                    }
                    catch
                    {
                    }
                }

                // ResponseHeadersRead lets the body be read as a stream, so the zip is written to
                // disk in pieces instead of being held in memory whole.
                using (var response =
                    await client.GetAsync(
                        zipUrl,
                        HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    // Without a Content-Length header total is -1 and no percentage is shown,
                    // though the download still finishes.
                    var total =
                        response.Content.Headers.ContentLength ?? -1L;

                    var canReportProgress = total > 0;

                    await using var stream =
                        await response.Content.ReadAsStreamAsync();

                    // Async file stream with a 1 MiB buffer, matching the 1 MiB read buffer below.
                    await using var fs =
                        new FileStream(
                            tmpZip,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None,
                            1024 * 1024,
                            true);

                    var buffer =
                        new byte[1024 * 1024];

                    long totalRead = 0;
                    int read;

                    var lastProgress = -1;

                    while ((read =
                        await stream.ReadAsync(
                            buffer,
                            0,
                            buffer.Length)) > 0)
                    {
                        await fs.WriteAsync(
                            buffer,
                            0,
                            read);

                        totalRead += read;

                        if (canReportProgress)
                        {
                            // Multiplies before dividing in long arithmetic. Example: totalRead
                            // 12,500,000 of total 50,000,000 gives 1,250,000,000 / 50,000,000 = 25
                            // percent.
                            var progress =
                                (int)((totalRead * 100) / total);

                            // The UI is updated only when the whole percent changes, so there are
                            // at most about a hundred dispatches however small the chunks are.
                            if (progress != lastProgress)
                            {
                                lastProgress = progress;

                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    StatusText.Text =
                                        $"Скачивание клиента... {progress}%";

                                    DownloadProgressBar.Value =
                                        progress;
                                });
                            }
                        }
                    }
                }

                // ==========================
                // РАСПАКОВКА
                // ==========================

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    StatusText.Text =
                        "Удаление старой версии...";

                    DownloadProgressBar.Value = 0;
                });

                // Only top-level folders named in the hash list are removed. Example: key
                // "mods/a.jar" gives "mods" and deletes serverGameDir/mods, while a root key like
                // "options.txt" is not a directory and is skipped. Worlds, screenshots and other
                // folders absent from the list stay.
                if (Directory.Exists(serverGameDir))
                {
                    // Удаляем только папки, которые приходят с клиентом: миры, скриншоты и настройки игрока остаются
                    await Task.Run(() =>
                    {
                        foreach (var clientDir in hashes.Keys
                            .Select(k => Path.Combine(serverGameDir, GetLocalFilePath(k, "").Split(Path.DirectorySeparatorChar)[0]))
                            .Distinct()
                            .Where(Directory.Exists))
                        {
                            Directory.Delete(
                                clientDir,
                                true);
                        }
                    });
                }

                // Makes sure the game directory exists before extraction, whether or not the
                // cleanup above ran.
                Directory.CreateDirectory(
                    serverGameDir);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    StatusText.Text =
                        "Распаковка клиента...";

                    DownloadProgressBar.Maximum =
                        100;

                    DownloadProgressBar.Value =
                        0;
                });

                // Extraction runs on the thread pool; UI updates inside it go through the
                // dispatcher.
                await Task.Run(async () =>
                {
                    using var archive =
                        ZipFile.OpenRead(
                            tmpZip);

                    var totalEntries =
                        archive.Entries.Count;

                    var count = 0;

                    foreach (var entry in archive.Entries)
                    {
                        // Each entry goes to serverGameDir joined with the entry's full path
                        // inside the archive.
                        var dest =
                            Path.Combine(
                                serverGameDir,
                                entry.FullName);

                        var destDir =
                            Path.GetDirectoryName(dest);

                        // The parent folder is created for every entry, so files whose folder has
                        // no entry of its own in the zip still extract.
                        if (!string.IsNullOrEmpty(destDir) &&
                            !Directory.Exists(destDir))
                        {
                            Directory.CreateDirectory(
                                destDir);
                        }

                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            // В ZIP встречаются запись папок
                        }
                        else
                        {
                            using var entryStream =
                                entry.Open();

                            // FileMode.Create overwrites any existing file, so root files kept by
                            // the folder cleanup are replaced by the archive's copies.
                            using var fs =
                                new FileStream(
                                    dest,
                                    FileMode.Create,
                                    FileAccess.Write,
                                    FileShare.None,
                                    1024 * 1024,
                                    true);

                            await entryStream.CopyToAsync(fs);
                        }

                        count++;

                        // Обновляем UI не на каждый файл

                        if (count % 10 == 0 ||
                            count == totalEntries)
                        {
                            // Example: count 120 of 480 entries gives 120*100/480 = 25 percent;
                            // the zero check keeps the division from failing.
                            var progress =
                                totalEntries > 0
                                    ? (int)((count * 100L) / totalEntries)
                                    : 100;

                            // Awaiting the dispatch before the loop moves on keeps count from
                            // changing before the lambda reads it.
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                StatusText.Text =
                                    $"Распаковка клиента... {count}/{totalEntries}";

                                DownloadProgressBar.Value =
                                    progress;
                            });
                        }
                    }
                });

                // The temp zip is removed after extraction; a failed delete is ignored and the
                // client is still reported ready.
                try
                {
                    if (File.Exists(tmpZip))
                    {
                        File.Delete(tmpZip);
                    }
                }
                catch
                {
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    StatusText.Text =
                        "Клиент готов.";

                    DownloadProgressBar.Value =
                        100;
                });

                await Task.Delay(150);

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    StatusPanel.IsVisible = false;
                    DownloadProgressBar.Value = 0;
                });

                return true;
            }
            catch (Exception ex)
            {
                // Every failure, from Java download through extraction, ends here with a
                // two-second notice, a full exception log and a false result.
                await ShowNotification(
                    "Ошибка скачивания: " +
                    ex.Message,
                    2000);

                await AppendLogAsync(
                    $"Ошибка: {ex}");

                return false;
            }
        }
        /// <summary>
        /// Picks a Java major version from the game version: at most 1.16.5 gives 8, exactly 1.17.0
        /// gives 16, up to 1.20.1 gives 17, anything newer gives 21. Examples: "1.12.2" gives 8,
        /// "1.18.2" gives 17, "1.20.4" gives 21. StartMinecraft repeats the same table to find
        /// java.exe, so both must change together.
        /// </summary>
        private async Task EnsureJavaAsync(string minecraftVersion)
        {
            string javaVersion;
            // Version.Parse throws if the normalized text is not a version, and EnsureClientAsync
            // turns that into a failed check.
            Version v = Version.Parse(GetMinecraftVersionNormalized(minecraftVersion));
            if (v <= new Version(1, 16, 5))
            {
                javaVersion = "8";
            }
            else if (v == new Version(1, 17, 0))
            {
                javaVersion = "16";
            }
            else if (v <= new Version(1, 20, 1))
            {
                javaVersion = "17";
            }
            else
            {
                javaVersion = "21";
            }

            string javaBaseDir = Path.Combine(_accountSettings.LauncherFolder, "java");
            if (!Directory.Exists(javaBaseDir))
            {
                Directory.CreateDirectory(javaBaseDir);
            }

            string javaDir = Path.Combine(javaBaseDir, $"java{javaVersion}");
            // Java counts as installed when bin/java.exe exists in the javaN folder, so the zip
            // has to hold bin at its top level after extraction into javaDir.
            string javaExe = Path.Combine(javaDir, "bin", "java.exe");

            if (File.Exists(javaExe))
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    StatusText.Text = "Java " + javaVersion + " уже установлена.";
                });
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                StatusText.Text = "Скачивание Java " + javaVersion + "...";
            });

            string javaUrl = Config.ApiUrl + "/api/java/" + javaVersion + "/java.zip";
            string tmpJavaZip = Path.Combine(Path.GetTempPath(), $"java{javaVersion}.zip");
            using var client = new HttpClient();
            // Streams the Java zip to a temp file named after the major version, and fails through
            // EnsureSuccessStatusCode on any non-success status.
            using (var response = await client.GetAsync(javaUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var fs = new FileStream(tmpJavaZip, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    await stream.CopyToAsync(fs);
                }
            }

            if (Directory.Exists(javaDir))
            {
                // The old folder is removed first because ExtractToDirectory without overwrite
                // throws when a target file already exists.
                Directory.Delete(javaDir, true);
            }

            ZipFile.ExtractToDirectory(tmpJavaZip, javaDir);
            try
            {
                if (File.Exists(tmpJavaZip))
                {
                    File.Delete(tmpJavaZip);
                }
            }
            catch { }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                StatusText.Text = "Java " + javaVersion + " установлена.";
            });
        }
        /// <summary>
        /// Takes the first "major.minor" or "major.minor.patch" found in the text. Example:
        /// "1.16.5-forge" gives "1.16.5". When nothing matches, the input comes back unchanged and
        /// Version.Parse will usually reject it.
        /// </summary>
        private string GetMinecraftVersionNormalized(string version)
        {
            var match = System.Text.RegularExpressions.Regex.Match(version, @"\d+\.\d+(\.\d+)?");
            if (!match.Success)
                return version;
            return match.Value;
        }
        /// <summary>
        /// Refuses to run during another launch or while the game runs. It then prepares the client
        /// and builds a java command line from the profile JSON chain, the classpath and the
        /// account settings, and starts the game with its output sent to the log. playerName is
        /// used for the username and for the derived uuid; ram is a megabyte count.
        /// </summary>
        private async Task StartMinecraft(string playerName, string ram)
        {
            // This check and the assignment below both run on the UI thread before any await, so
            // two clicks cannot both pass it.
            if (_isLaunching)
            {
                await AppendLogAsync("Запуск уже выполняется. Подожди завершения.");
                await ShowNotification("Запуск уже выполняется. Подожди завершения.", 2000);
                return;
            }
            if (_minecraftProcess != null && !_minecraftProcess.HasExited)
            {
                await AppendLogAsync("Minecraft уже запущен!");
                await ShowNotification("Minecraft уже запущен!", 2000);
                return;
            }

            // Set before the server check, so each early return below resets it by hand.
            _isLaunching = true;
            if (SelectedServer == null)
            {
                await AppendLogAsync("Выберите сервер!");
                await ShowNotification("Выберите сервер!", 2000);
                _isLaunching = false;
                return;
            }

            string minecraftVersion = SelectedServer.Version;
            // The JSON profile, for example a mod loader profile, can differ from the game
            // version; a blank JsonVersion means the vanilla profile is used.
            string profileVersion = string.IsNullOrWhiteSpace(SelectedServer.JsonVersion) ? minecraftVersion :
                                        SelectedServer.JsonVersion;
            await AppendLogAsync("[Launcher] Minecraft Version: " + minecraftVersion);
            await AppendLogAsync("[Launcher] JSON Profile Version: " + profileVersion);
            string clientsDir = Path.Combine(_accountSettings.LauncherFolder, "clients");
            // Each ModPack gets its own game directory under LauncherFolder/clients.
            string serverGameDir = Path.Combine(clientsDir, SelectedServer.ModPack);
            Directory.CreateDirectory(serverGameDir);
            bool clientReady = await EnsureClientAsync(serverGameDir, minecraftVersion);
            if (!clientReady)
            {
                _isLaunching = false;
                return;
            }

            StatusPanel.IsVisible = false;

            try
            {
                // Same table as in EnsureJavaAsync, so the path below points at the Java that was
                // just checked or installed.
                Version v = Version.Parse(GetMinecraftVersionNormalized(minecraftVersion));
                string javaVersion;

                if (v <= new Version(1, 16, 5))
                {
                    javaVersion = "8";
                }
                else if (v == new Version(1, 17, 0))
                {
                    javaVersion = "16";
                }
                else if (v <= new Version(1, 20, 1))
                {
                    javaVersion = "17";
                }
                else
                {
                    javaVersion = "21";
                }

                string javaPath = Path.Combine(_accountSettings.LauncherFolder,"java","java" + javaVersion,"bin","java.exe");

                string versionDir = Path.Combine(serverGameDir, "versions", minecraftVersion);
                string versionJar = Path.Combine(versionDir, minecraftVersion + ".jar");
                string profileDir = Path.Combine(serverGameDir, "versions", profileVersion);
                string mainJsonPath = Path.Combine(profileDir, profileVersion + ".json");
                string librariesDir = Path.Combine(serverGameDir, "libraries");
                string assetsDir = Path.Combine(serverGameDir, "assets");
                string nativesDir = Path.Combine(serverGameDir, "natives");

                await AppendLogAsync("[Launcher] Minecraft JAR: " + versionJar);
                await AppendLogAsync("[Launcher] Profile JSON: " + mainJsonPath);
                await AppendLogAsync("[Launcher] Libraries: " + librariesDir);
                await AppendLogAsync("[Launcher] Assets: " + assetsDir);
                await AppendLogAsync("[Launcher] Natives: " + nativesDir);
                
                // These checks turn a client missing its version jar, profile JSON or libraries
                // folder into one clear error shown by the catch.
                if (!File.Exists(versionJar))
                {
                    throw new FileNotFoundException("Minecraft JAR не найден: " + versionJar);
                }

                if (!File.Exists(mainJsonPath))
                {
                    throw new FileNotFoundException("JSON профиль не найден: " + mainJsonPath);
                }

                if (!Directory.Exists(librariesDir))
                {
                    throw new DirectoryNotFoundException("Папка libraries не найдена: " + librariesDir);
                }

                // The ordered list becomes the classpath, and visitedVersions lets each version
                // JSON be read at most once.
                var classpathList = new List<string>();
                var visitedVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Walks the inheritsFrom chain parent-first, so a base version's libraries come
                // before those of the profile built on it. Example: a profile inheriting from
                // "1.16.5" first adds 1.16.5's libraries, then its own. A missing or unreadable
                // JSON at any level is skipped silently.
                void AddLibrariesOrdered(string currentVersionId)
                {
                    if (string.IsNullOrWhiteSpace(currentVersionId))
                        return;

                    // HashSet.Add returns false for a version already seen, which ends chains that
                    // loop back on themselves.
                    if (!visitedVersions.Add(currentVersionId))
                        return;

                    string currentJsonPath = Path.Combine(serverGameDir, "versions", currentVersionId, currentVersionId + ".json");

                    if (!File.Exists(currentJsonPath))
                        return;

                    try
                    {
                        using var currentDoc = JsonDocument.Parse(File.ReadAllText(currentJsonPath));
                        var currentRoot = currentDoc.RootElement;

                        if (currentRoot.TryGetProperty("inheritsFrom", out var inheritsFromElement))
                        {
                            var parentVersionId = inheritsFromElement.GetString();

                            if (!string.IsNullOrWhiteSpace(parentVersionId) &&
                                !string.Equals(parentVersionId, currentVersionId, StringComparison.OrdinalIgnoreCase))
                            {
                                AddLibrariesOrdered(parentVersionId);
                            }
                        }

                        if (currentRoot.TryGetProperty("libraries", out var librariesArray) &&
                            librariesArray.ValueKind == JsonValueKind.Array)
                        {
                            // Only libraries whose jar exists on disk are added, so an incomplete
                            // JSON still yields a partial classpath.
                            ParseAndAddLibraries(librariesArray, librariesDir, classpathList);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                AddLibrariesOrdered(profileVersion);

                // The game jar is appended after all libraries unless a library entry already
                // named it.
                if (File.Exists(versionJar) && !classpathList.Contains(versionJar))
                {
                    classpathList.Add(versionJar);
                }

                // Fallback groups: if no classpath entry's path contains the name and the folder
                // exists, every jar under that folder is added.
                var criticalLibs = new[]
                {
                    new { Name = "log4j", Path = Path.Combine(librariesDir, "org", "apache", "logging", "log4j"), Message = "Log4j не найден в JSON. Экстренно добавляю логгер..." },
                    new { Name = "bridge", Path = Path.Combine(librariesDir, "com", "mojang", "bridge"), Message = "Mojang Bridge не найден в JSON. Экстренно добавляю..." },
                    new { Name = "authlib", Path = Path.Combine(librariesDir, "com", "mojang", "authlib"), Message = "Authlib не найден в JSON. Добавляю принудительно..." }
                };

                foreach (var lib in criticalLibs)
                {
                    if (!classpathList.Any(x => x.Contains(lib.Name, StringComparison.OrdinalIgnoreCase)) && Directory.Exists(lib.Path))
                    {
                        await AppendLogAsync("[Launcher] WARNING: " + lib.Message);
                        foreach (var jar in Directory.GetFiles(lib.Path, "*.jar", SearchOption.AllDirectories))
                        {
                            if (!classpathList.Contains(jar)) classpathList.Add(jar);
                        }
                    }
                }

                // Zero or one entry means at most the game jar was found, so every jar under
                // libraries is added as a last resort.
                if (classpathList.Count <= 1 && Directory.Exists(librariesDir))
                {
                    await AppendLogAsync("[WARNING] Classpath почти пуст. Включаю аварийное сканирование папки libraries...");
                    foreach (var jar in Directory.GetFiles(librariesDir, "*.jar", SearchOption.AllDirectories))
                    {
                        if (!classpathList.Contains(jar)) classpathList.Add(jar);
                    }
                }

                if (classpathList.Count == 0)
                {
                    throw new Exception("Classpath пуст. Не удалось найти библиотеки Minecraft.");
                }

                await AppendLogAsync($"[Launcher] Найдено JAR в classpath: {classpathList.Count}");

                // Joined with the platform separator, which is ';' on Windows and ':' elsewhere.
                string classpath = string.Join(Path.PathSeparator.ToString(), classpathList);
                using (JsonDocument mainDoc = JsonDocument.Parse(File.ReadAllText(mainJsonPath)))
                {
                    var mainRoot = mainDoc.RootElement;

                    if (!mainRoot.TryGetProperty("mainClass", out var mainClassElement))
                    {
                        throw new Exception("В профиле " + profileVersion + " отсутствует mainClass.");
                    }

                    string mainClass = mainClassElement.GetString()!;
                    await AppendLogAsync("[Launcher] MainClass: " + mainClass);

                    var jvmArgs = new List<string>();
                    // Only plain string entries of arguments.jvm are taken; object entries are
                    // skipped, and profiles without an "arguments" block add none.
                    if (mainRoot.TryGetProperty("arguments", out var argumentsElement) && argumentsElement.TryGetProperty("jvm", out var jvmArguments))
                    {
                        foreach (var item in jvmArguments.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                var value = item.GetString();
                                if (!string.IsNullOrWhiteSpace(value))
                                {
                                    jvmArgs.Add(value);
                                }
                            }
                        }
                    }

                    string authlibPath = Path.Combine(librariesDir, "authlib-injector.jar");
                    // Fixed options come first, the agent and then memory. Example: ram "4096"
                    // gives -Xmx4096M.
                    var typedJvmParams = new List<string>
                    {
                        $"-javaagent:\"{authlibPath}\"=ely.by",
                        "-Xmx" + ram + "M",

                        "-Djava.library.path=\"" + nativesDir + "\"",
                        "-Dorg.lwjgl.librarypath=\"" + nativesDir + "\"",

                        "-Dminecraft.launcher.brand=minecraft",
                        "-Dminecraft.launcher.version=2.1.0",
                        "-Dminecraft.api.env=offline",
                        "-Dnarrator.enabled=false",
                        "-Dminecraft.narrator.enabled=false",

                        "-Djava.net.preferIPv4Stack=true"
                    };

                    bool hasClasspathArg = false;

                    foreach (var rawArg in jvmArgs)
                    {
                        if (string.IsNullOrWhiteSpace(rawArg))
                            continue;

                        // The profile's own classpath argument gets the quoted classpath, and the
                        // flag stops a second -cp from being added below.
                        if (rawArg.Contains("${classpath}", StringComparison.Ordinal))
                        {
                            typedJvmParams.Add(rawArg.Replace("${classpath}", "\"" + classpath + "\""));
                            hasClasspathArg = true;
                            continue;
                        }

                        // Arguments mentioning the main class are dropped because mainClass is put
                        // once, by itself, between the JVM and game arguments.
                        if (rawArg.Contains("net.minecraft.client.main.Main", StringComparison.Ordinal))
                            continue;
                        if (rawArg.Contains(mainClass, StringComparison.Ordinal))
                            continue;
                        // Replaces the known placeholders with this client's folders and names;
                        // placeholders not listed here stay in the text as they are.
                        typedJvmParams.Add(rawArg.Trim()
                            .Replace("${natives_directory}", "\"" + nativesDir + "\"")
                            .Replace("${library_directory}", "\"" + librariesDir + "\"")
                            .Replace("${classpath_separator}", Path.PathSeparator.ToString())
                            .Replace("${version_name}", profileVersion)
                            .Replace("${launcher_name}", "minecraft")
                            .Replace("${launcher_version}", "2.1.0"));
                    }

                    // Profiles that do not supply a classpath argument get an explicit -cp with
                    // the quoted classpath.
                    if (!hasClasspathArg)
                    {
                        typedJvmParams.Add("-cp");
                        typedJvmParams.Add("\"" + classpath + "\"");
                    }

                    // The uuid is the MD5 of the UTF-8 nickname as 32 lowercase hex characters
                    // without dashes, so the same nickname always gives the same id.
                    var md5 = System.Security.Cryptography.MD5.HashData(
                        System.Text.Encoding.UTF8.GetBytes(playerName)
                    );
                    string uuid = Convert.ToHexString(md5).ToLowerInvariant();

                    var gameArgs = new List<string>
                    {
                        "--username", "\"" + playerName.Replace("\"", "").Replace("\\", "") + "\"",
                        "--version", minecraftVersion,
                        "--gameDir", "\"" + serverGameDir + "\"",
                        "--assetsDir", "\"" + assetsDir + "\"",
                        "--assetIndex", string.IsNullOrEmpty(SelectedServer.AssetIndex) ? "1.16" : SelectedServer.AssetIndex,
                        "--uuid", uuid,
                        "--accessToken", "offline",
                        "--userType", "legacy",
                        "--versionType", "release",
                        "--userProperties", "{}",
                        "--appLaunchCmdName", "Minecraft",
                        "--appSessionId", "1"
                    };

                    if (_accountSettings.Fullscreen)
                        gameArgs.Add("--fullscreen");
                    // With auto-connect on, the server address and port are passed so the game
                    // joins it at startup.
                    if (_accountSettings.AutoConnect)
                    {
                        gameArgs.Add("--server");
                        gameArgs.Add(SelectedServer.Ip);
                        gameArgs.Add("--port");
                        gameArgs.Add(SelectedServer.Port.ToString());
                    }

                    var jvmPart = string.Join(" ", typedJvmParams);
                    var gamePart = string.Join(" ", gameArgs);

                    // Order matters: JVM options, then the main class, then game arguments, as
                    // java expects.
                    string args = $"{jvmPart} {mainClass} {gamePart}";
                    // Collapses every run of whitespace to one space and trims the ends before
                    // logging and launch.
                    args = System.Text.RegularExpressions.Regex.Replace(args, @"\s+", " ").Trim();

                    await AppendLogAsync("[DEBUG] Java: " + javaPath);
                    await AppendLogAsync("[DEBUG] Minecraft Version: " + minecraftVersion);
                    await AppendLogAsync("[DEBUG] JSON Profile: " + profileVersion);
                    await AppendLogAsync("[DEBUG] MainClass: " + mainClass);
                    await AppendLogAsync("[DEBUG] Minecraft JAR: " + versionJar);
                    await AppendLogAsync("[DEBUG] Profile JSON: " + mainJsonPath);
                    await AppendLogAsync("[DEBUG] Classpath JAR count: " + classpathList.Count);
                    await AppendLogAsync("[DEBUG] Итоговые аргументы: " + args);

                    // Output and error are redirected so the log can record them, and no console
                    // window is created.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = javaPath,
                        Arguments = args,
                        WorkingDirectory = serverGameDir,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    _minecraftProcess = new Process { StartInfo = psi };
                    // These handlers run on worker threads as lines arrive, which is why
                    // AppendLogAsync locks around the file append.
                    _minecraftProcess.OutputDataReceived += async (s, ev) =>
                    {
                        if (!string.IsNullOrEmpty(ev.Data))
                            await AppendLogAsync("[Minecraft] " + ev.Data);
                    };
                    _minecraftProcess.ErrorDataReceived += async (s, ev) =>
                    {
                        if (!string.IsNullOrEmpty(ev.Data))
                            await AppendLogAsync("[ERROR] " + ev.Data);
                    };
                    // Without EnableRaisingEvents the Exited handler below would not be called.
                    _minecraftProcess.EnableRaisingEvents = true;
                    // Clears the process reference when the game ends, so the next launch passes
                    // the already-running check, then disposes the process.
                    _minecraftProcess.Exited += (s, e) =>
                    {
                        _minecraftProcess = null;
                        _isLaunching = false;
                        ((Process)s!).Dispose();
                        Dispatcher.UIThread.Post(async () =>
                        {
                            await AppendLogAsync("Minecraft завершён.");
                        });
                    };

                    // BeginOutputReadLine and BeginErrorReadLine must follow Start; they begin the
                    // async reads that raise the data events.
                    _minecraftProcess.Start();
                    _minecraftProcess.BeginOutputReadLine();
                    _minecraftProcess.BeginErrorReadLine();

                    await AppendLogAsync("Minecraft успешно запущен!");
                    // From here _minecraftProcess alone blocks relaunch until the game exits.
                    _isLaunching = false;
                }
            }
            catch (Exception ex)
            {
                // Any error while preparing or starting is shown for two seconds, logged in full,
                // and clears the launch flag.
                await ShowNotification("Ошибка запуска: " + ex.Message, 2000);
                await AppendLogAsync("Ошибка запуска: " + ex);
                _isLaunching = false;
            }
        }
        /// <summary>
        /// Resolves each library entry to a jar path under librariesDir. downloads.artifact.path is
        /// used when present; otherwise the maven name group:artifact:version[:classifier] is
        /// mapped. Example: "org.ow2.asm:asm:9.1" gives org/ow2/asm/asm/9.1/asm-9.1.jar, and a
        /// fourth part "natives-windows" adds "-natives-windows" before .jar. An entry with
        /// downloads but no artifact falls through to the name branch.
        /// </summary>
        private void ParseAndAddLibraries(System.Text.Json.JsonElement libsElement, string librariesDir, List<string> classpathList)
        {
            foreach (var lib in libsElement.EnumerateArray())
            {
                string? libPath = null;

                if (lib.TryGetProperty("downloads", out var libDownloads) && libDownloads.TryGetProperty("artifact", out var artifact) && artifact.TryGetProperty("path", out var pathElement))
                {
                    var libRelPath = pathElement.GetString();
                    if (!string.IsNullOrWhiteSpace(libRelPath))
                    {
                        libPath = Path.Combine(librariesDir, libRelPath.Replace('/', Path.DirectorySeparatorChar));
                    }
                }
                else if (lib.TryGetProperty("name", out var nameElement))
                {
                    var mavenName = nameElement.GetString();
                    if (!string.IsNullOrWhiteSpace(mavenName))
                    {
                        var nameParts = mavenName.Split(':');
                        if (nameParts.Length >= 3)
                        {
                            var groupPath = nameParts[0].Replace('.', Path.DirectorySeparatorChar);
                            var artifactName = nameParts[1];
                            var version = nameParts[2];
                            string classifier = "";
                            if (nameParts.Length >= 4 && !string.IsNullOrWhiteSpace(nameParts[3]))
                            {
                                classifier = "-" + nameParts[3];
                            }
                            libPath = Path.Combine(librariesDir, groupPath, artifactName, version, $"{artifactName}-{version}{classifier}.jar");
                        }
                    }
                }

                // Adds only files that exist and are not listed yet, keeping the first position of
                // any duplicate.
                if (!string.IsNullOrWhiteSpace(libPath) && File.Exists(libPath) && !classpathList.Contains(libPath))
                {
                    classpathList.Add(libPath);
                }
            }
        }

        /// <summary>
        /// Builds one card per server returned by the API. The locals activeBorder and
        /// activeIndicator are captured by every card's handlers and track the one selected card.
        /// Any failure logs the exception and shows a notice.
        /// </summary>
        private async Task LoadServersAsync()
        {
            try
            {
                var servers = await _apiService.GetServersAsync();

                ServersPanel.Children.Clear();
                Border? activeBorder = null;
                Border? activeIndicator = null;
                foreach (var server in servers)
                {
                    // A port of 0 is replaced by 25565 before the card and later launch use it.
                    if (server.Port == 0) server.Port = 25565;
                    // The card's Grid holds three children in a fixed order: background at 0,
                    // content stack at 1, indicator at 2; the release handler finds the previous
                    // card's parts by these indexes.
                    var outerBorder = new Border
                    {
                        Width = 456.06,
                        Height = 95.7,
                        CornerRadius = new CornerRadius(0, 20, 20, 0),
                        Background = Brushes.Transparent,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = new Grid()
                    };

                    var backgroundRect = new Border
                    {
                        CornerRadius = new CornerRadius(0, 20, 20, 0),
                        Background = new LinearGradientBrush
                        {
                            StartPoint = new RelativePoint(0.071, 0.757, RelativeUnit.Relative),
                            EndPoint = new RelativePoint(0.929, 0.243, RelativeUnit.Relative),
                            GradientStops = new GradientStops
                            {
                                new GradientStop(Color.Parse("#FF222222"), 0.0),
                                new GradientStop(Color.Parse("#BF202020"), 1.0)
                            }
                        },
                        BorderThickness = new Thickness(0,1, 1, 1),
                        BorderBrush = new LinearGradientBrush
                        {
                            StartPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                            EndPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                            GradientStops = new GradientStops
                            {
                                new GradientStop(Color.Parse("#FFA7A7A7"), 0.0),
                                new GradientStop(Color.Parse("#00948F88"), 1.0)
                            }
                        },
                        VerticalAlignment = VerticalAlignment.Top,
                        Height = outerBorder.Height,
                        Width = outerBorder.Width,
                        RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                        RenderTransform = new ScaleTransform(1, 1)
                    };

                    var stack = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    var image = new Image { Width = 66, Height = 66, Margin = new Thickness(16.5, 0, 15.84, 0), VerticalAlignment = VerticalAlignment.Center };
                    // Icons are fetched one after another while cards are built; a failed fetch
                    // yields null and the bundled image is used.
                    var icon = await LoadIconAsync(server.Icon);
                    if (icon != null)
                        image.Source = icon;
                    else
                        image.Source = new Bitmap(AssetLoader.Open(new Uri("avares://PelnoTia/assets/crafttable.png")));
                    var textBlock = new TextBlock
                    {
                        Text = server.Name + " " + server.Version,
                        FontSize = 23.76,
                        FontFamily = new FontFamily("Inter"),
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center,
                        Width = 271.92,
                        TextWrapping = TextWrapping.Wrap
                    };
                    stack.Children.Add(image);
                    stack.Children.Add(textBlock);

                    ((outerBorder.Child as Grid)!.Children).Add(backgroundRect);
                    ((outerBorder.Child as Grid)!.Children).Add(stack);

                    var indicator = new Border
                    {
                        Width = 7.92,
                        Height = 58.74,
                        Background = Brushes.Orange,
                        CornerRadius = new CornerRadius(0),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0,0,0,0),
                        IsVisible = false
                    };
                    ((outerBorder.Child as Grid)!.Children).Add(indicator);

                    // The background's scale transform, held here so press and release can change
                    // ScaleY.
                    var scaleTransform = (ScaleTransform)backgroundRect.RenderTransform;

                    // Hover changes only cards that are not the selected one, so the selected
                    // gradient stays.
                    outerBorder.PointerEntered += async (s, e) =>
                    {
                        if (activeBorder != outerBorder)
                        {
                            backgroundRect.Background = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0.071, 0.757, RelativeUnit.Relative),
                                EndPoint = new RelativePoint(0.929, 0.243, RelativeUnit.Relative),
                                GradientStops = new GradientStops
                                {
                                    new GradientStop(Color.Parse("#FF2B2B2B"), 0.0),
                                    new GradientStop(Color.Parse("#BF2C2C2C"), 1.0)
                                }
                            };
                        }
                    };
                    outerBorder.PointerExited += async (s, e) =>
                    {
                        if (activeBorder != outerBorder)
                        {
                            backgroundRect.Background = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0.071, 0.757, RelativeUnit.Relative),
                                EndPoint = new RelativePoint(0.929, 0.243, RelativeUnit.Relative),
                                GradientStops = new GradientStops
                                {
                                    new GradientStop(Color.Parse("#FF222222"), 0.0),
                                    new GradientStop(Color.Parse("#BF202020"), 1.0)
                                }
                            };
                        }
                    };

                    // Клик: запуск анимаций и выбор сервера
                    outerBorder.PointerPressed += (s, e) =>
                    {
                        // Pressing shrinks the background to 95 percent height until release.
                        scaleTransform.ScaleY = 0.95;
                    };

                    outerBorder.PointerReleased += async (s, e) =>
                    {
                        scaleTransform.ScaleY = 1.0;
                        // When a different card was selected before, its gradient, width and
                        // indicator (child index 2) are reset.
                        if (activeBorder != null && activeBorder != outerBorder)
                        {
                            var prevBackground = (((activeBorder.Child as Grid)!.Children[0]) as Border)!;
                            prevBackground.Background = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0.071, 0.757, RelativeUnit.Relative),
                                EndPoint = new RelativePoint(0.929, 0.243, RelativeUnit.Relative),
                                GradientStops = new GradientStops
                                {
                                    new GradientStop(Color.Parse("#FF222222"), 0.0),
                                    new GradientStop(Color.Parse("#FF202020"), 1.0)
                                }
                            };
                            // Restores the earlier card's background to the card width, 456.06,
                            // undoing the 5 percent widening.
                            prevBackground.Width = activeBorder.Width;
                            ((activeBorder.Child as Grid)!.Children[2]).IsVisible = false;
                        }
                        activeBorder = outerBorder;
                        activeIndicator = indicator;

                        // Расширение при выборе
                        backgroundRect.Background = new LinearGradientBrush
                        {
                            StartPoint = new RelativePoint(0.071, 0.757, RelativeUnit.Relative),
                            EndPoint = new RelativePoint(0.929, 0.243, RelativeUnit.Relative),
                            GradientStops = new GradientStops
                            {
                                new GradientStop(Color.Parse("#FF3F3F3F"), 0.0),
                                new GradientStop(Color.Parse("#BF332B26"), 1.0)
                            }
                        };
                        // The selected background widens to 456.06 * 1.05, about 478.86, past the
                        // card's own width.
                        backgroundRect.Width = outerBorder.Width * 1.05;
                        indicator.IsVisible = true;

                        // Устанавливаем выбранный сервер
                        SelectedServer = server;
                        // The selection is logged with the address, version and JSON profile used
                        // by the next launch.
                        await AppendLogAsync("Выбран сервер: " + server.Name +
                            $" ({server.Ip}:{server.Port}), Minecraft: {server.Version}, Profile: {server.JsonVersion}");
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            ServerDescriptionBorder.IsVisible = true;
                            // Shows the description, or a fixed text when the server has none.
                            ServerDescriptionTextBlock.Text = server.Description ?? "Описание отсутствует";
                        });
                    };
                    ServersPanel.Children.Add(outerBorder);
                }
                await AppendLogAsync("Список серверов загружен.");
            }
            catch (Exception ex)
            {
                await AppendLogAsync($"Ошибка загрузки серверов: {ex}");
                await ShowNotification("Ошибка загрузки серверов", 2000);
            }
        }

        /// <summary>
        /// Fetches the icon by name from the API's icons path with a new HttpClient per call; any
        /// network or image error returns null.
        /// </summary>
        private async Task<Bitmap?> LoadIconAsync(string iconName)
        {
            try
            {
                using var httpClient = new HttpClient();

                var url = Config.ApiUrl + "/icons/" + iconName;
                var bytes = await httpClient.GetByteArrayAsync(url);

                using var stream = new MemoryStream(bytes);
                return new Bitmap(stream);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[IconLoader] Не удалось загрузить " + iconName + ": " + ex.Message);
                return null;
            }
        }
        
        /// <summary>
        /// An async void handler; StartMinecraft catches its own errors, and the nickname falls
        /// back to PlayerNickname when the settings hold none.
        /// </summary>
        private async void LaunchButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await StartMinecraft(_accountSettings.Nickname ?? PlayerNickname, _accountSettings.RamMb.ToString());
        }

        private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Only the left button starts dragging the window by its title bar.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }
        private void CloseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close();
        }

        private void MinimizeButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
         /// <summary>
         /// Hides the main content and settings button and shows a new settings view; its close
         /// event restores them.
         /// </summary>
         private void OpenSettings_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            MainContentContainer.IsVisible = false;
            SettingsButton.IsVisible = false;
            var settingsView = new SettingsView();
            settingsView.CloseRequested += SettingsView_CloseRequested;
            SettingsContainer.Content = settingsView;
            SettingsContainer.IsVisible = true;
        }
        private void SettingsView_CloseRequested(object? sender, EventArgs e)
        {
            // Settings are reloaded from storage so changes made in the view apply to the next
            // launch.
            _accountSettings = AppSettings.Load();

            SettingsContainer.IsVisible = false;
            SettingsContainer.Content = null;
            MainContentContainer.IsVisible = true;
            SettingsButton.IsVisible = true;
        }
        /// <summary>
        /// Same overlay scheme as settings, using the profile container.
        /// </summary>
        private void OpenProfile_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            MainContentContainer.IsVisible = false;
            SettingsButton.IsVisible = false;
            var profileView = new ProfileView();
            profileView.CloseRequested += ProfileView_CloseRequested;
            ProfileContainer.Content = profileView;
            ProfileContainer.IsVisible = true;
        }
        private void ProfileView_CloseRequested(object? sender, EventArgs e)
        {
            ProfileContainer.IsVisible = false;
            ProfileContainer.Content = null;
            MainContentContainer.IsVisible = true;
            SettingsButton.IsVisible = true;
        }

        /// <summary>
        /// UseShellExecute opens the link in the system's default handler; failures are only
        /// logged.
        /// </summary>
        private void TelegramButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://t.me/example_channel",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppendLogAsync("Ошибка при открытии сайта: " + ex.Message);
            }
        }

        private void DiscordButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://discord.gg/example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppendLogAsync("Ошибка при открытии сайта: " + ex.Message);
            }
        }
        private void SiteButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://site.example",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                AppendLogAsync("Ошибка при открытии сайта: " + ex.Message);
            }
        }
        /// <summary>
        /// Slides the bar down and fades it in over 300 ms, waits durationMs, then reverses over
        /// 300 ms. FillMode.Forward keeps each animation's end values. Callers that await it wait
        /// about 2.6 s with the default duration.
        /// </summary>
        public async Task ShowNotification(string message, int durationMs = 2000)
        {
            NotificationText.Text = message;

            // Анимация появления
            var showAnimation = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(300),
                FillMode = FillMode.Forward,
                Children =
                {
                    new KeyFrame
                    {
                        Cue = new Cue(0.0),
                        Setters = { new Setter(OpacityProperty, 0.0), new Setter(TranslateTransform.YProperty, -50.0) }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1.0),
                        Setters = { new Setter(OpacityProperty, 1.0), new Setter(TranslateTransform.YProperty, 10.0) }
                    }
                }
            };
            await showAnimation.RunAsync(NotificationBar, default);

            await Task.Delay(durationMs);

            // Анимация исчезновения
            var hideAnimation = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(300),
                FillMode = FillMode.Forward,
                Children =
                {
                    new KeyFrame
                    {
                        Cue = new Cue(0.0),
                        Setters = { new Setter(OpacityProperty, 1.0), new Setter(TranslateTransform.YProperty, 10.0) }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1.0),
                        Setters = { new Setter(OpacityProperty, 0.0), new Setter(TranslateTransform.YProperty, -50.0) }
                    }
                }
            };
            await hideAnimation.RunAsync(NotificationBar, default);
        }
    }
}
