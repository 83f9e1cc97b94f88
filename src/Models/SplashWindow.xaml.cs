/*
 * Shows a splash window that checks the server for a newer launcher version before opening the
 * app. The constructor starts CheckUpdatesAsync without awaiting it. When the versions match, that
 * method opens the main or login window. Otherwise it downloads an updater and a new launcher with
 * retrying, progress-reporting downloads, starts the updater and exits. Status and progress reach
 * the UI thread through UpdateStatusAsync, while the _switchingToMain flag and the shared
 * cancellation source link the update flow to the close handlers, which shut the whole app down
 * unless the flag was set first.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Diagnostics;

namespace PelnoTia
{
    public partial class SplashWindow : Window
    {
        private readonly AppSettings _settings;
        /// <summary>
        /// Cancelled and disposed by the close handlers, which stops any running request, retry
        /// delay or download loop that was given its token.
        /// </summary>
        private CancellationTokenSource _cts = new();
        /// <summary>
        /// Set only just before the splash hands over to the next window; while it is false,
        /// closing the splash ends the whole application.
        /// </summary>
        private bool _switchingToMain = false;

        public SplashWindow()
        {
            InitializeComponent();

            _settings = AppSettings.Load();

            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12;

            ProgressBar.IsVisible = false;
            ProgressText.IsVisible = false;

            this.Closing += SplashWindow_Closing;
            this.Closed += SplashWindow_Closed;

            // Not awaited; exceptions raised inside its try block end up in StatusText instead of
            // propagating here.
            _ = CheckUpdatesAsync(_cts.Token);
        }

        private void SplashWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Cancel comes before Dispose; the empty catch absorbs ObjectDisposedException if
                // the source was already disposed.
                _cts.Cancel();
                _cts.Dispose();
            }
            catch { }

            // A planned switch to the main or login window must not end the app.
            if (_switchingToMain)
                return;

            try
            {
                (Avalonia.Application.Current?.ApplicationLifetime
                    as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?
                    .Shutdown(0);
            }
            catch { }

            try
            {
                // If the process is still running 700 ms after the shutdown request, it is killed
                // together with its child processes.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(700);

                    try
                    {
                        var p = Process.GetCurrentProcess();
                        if (!p.HasExited)
                            p.Kill(true);
                    }
                    catch { }
                });
            }
            catch { }
        }

        private void SplashWindow_Closed(object? sender, EventArgs e)
        {
            try
            {
                // Once Closing has run, the source is already cancelled, so Cancel and Dispose are
                // not repeated.
                if (_cts != null && !_cts.IsCancellationRequested)
                {
                    try
                    {
                        _cts.Cancel();
                    }
                    catch { }

                    try
                    {
                        _cts.Dispose();
                    }
                    catch { }
                }
            }
            catch { }

            // Repeats the Closing sequence; if that sequence already ran, errors from a second
            // Shutdown or kill are swallowed by the empty catches.
            if (_switchingToMain)
                return;

            try
            {
                (Avalonia.Application.Current?.ApplicationLifetime
                    as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?
                    .Shutdown(0);
            }
            catch { }

            try
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(700);

                    try
                    {
                        var p = Process.GetCurrentProcess();
                        if (!p.HasExited)
                            p.Kill(true);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Chooses between starting the app and updating it. Both downloads share one HttpClient
        /// and the token, so closing the splash cancels whichever step is running.
        /// </summary>
        private async Task CheckUpdatesAsync(CancellationToken token)
        {
            string tempLauncher = Path.Combine(Path.GetTempPath(), "Launcher_new.exe");
            string launcherFolder = _settings.GetLauncherFolderOrDefault();
            string? appDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName!);
            // Passed to the updater as the file to replace, located next to the running
            // executable.
            string currentLauncherPath = Path.Combine(appDir!, "PelnoTia.exe");
            string updaterPath = Path.Combine(launcherFolder, "RMLauncherUpdater.exe");
            string currentVersion = Config.CurrentVersion;

            try
            {
                Directory.CreateDirectory(launcherFolder);

                using var client = new HttpClient();

                await UpdateStatusAsync("Проверка обновлений...", 0, false);

                using var response = await client.GetAsync($"{Config.ApiUrl}/api/launcher/latest", token);
                response.EnsureSuccessStatusCode();

                string json = await response.Content.ReadAsStringAsync(token);
                var root = JsonDocument
                .Parse(json)
                .RootElement;

                // Compared by exact string equality, so any mismatch starts an update, such as
                // "1.2" versus "1.2.0" or an older server version.
                string latestVersion = root.GetProperty("version").GetString();

                if (latestVersion == currentVersion)
                {
                    try
                    {
                        // An updater left by an earlier run of this method is removed; a failed
                        // delete is ignored and does not block startup.
                        if (File.Exists(updaterPath))
                        {
                            File.Delete(updaterPath);
                        }
                    }
                    catch { }

                    await LaunchApplicationAfterUpdateClean();
                    return;
                }

                // The updater goes into the launcher folder and the new launcher into the temp
                // folder; both downloads must finish before the updater is started.
                await DownloadFileWithRetryAsync(
                client,
                $"{Config.ApiUrl}/api/launcher/RMLauncherUpdater.exe",
                updaterPath,
                "Скачивание обновления...",
                token);

                await DownloadFileWithRetryAsync(
                client,
                $"{Config.ApiUrl}/api/launcher/download",
                tempLauncher,
                "Скачивание новой версии лаунчера...",
                token);

                // The arguments are the new launcher path and the path to replace, each quoted so
                // paths with spaces survive; Environment.Exit then ends this process at once.
                Process.Start(updaterPath, $"\"{tempLauncher}\" \"{currentLauncherPath}\"");
                Environment.Exit(0);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // A non-cancellation error raised while the window is closing is dropped instead
                // of being written to a closing window.
                if (token.IsCancellationRequested)
                    return;

                await UpdateStatusAsync("Ошибка обновления:\n" + ex.Message, 0, false);
            }
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher, so callers may be on any thread. With
        /// showProgress false, both progress controls are hidden and progress is ignored; otherwise
        /// the label shows the truncated value, so 99.9 appears as 99%.
        /// </summary>
        private async Task UpdateStatusAsync(string text, double progress, bool showProgress = true)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                StatusText.Text = text;

                if (showProgress)
                {
                    // The first visible update resets both controls to zero before the new value
                    // is applied.
                    if (!ProgressBar.IsVisible)
                    {
                        ProgressBar.IsVisible = true;
                        ProgressText.IsVisible = true;
                        ProgressBar.Value = 0;
                        ProgressText.Text = "0%";
                    }

                    ProgressBar.Value = progress;
                    ProgressText.Text = $"{(int)progress}%";
                }
                else
                {
                    ProgressBar.IsVisible = false;
                    ProgressText.IsVisible = false;
                }
            });
        }

        private async Task DownloadFileWithRetryAsync(
            HttpClient client,
            string url,
            string output,
            string statusText,
            CancellationToken token,
            int retries = 3)
        {
            // With retries = 3, attempts 1 and 2 each wait one second after a failure, and attempt
            // 3 rethrows its exception to CheckUpdatesAsync.
            int attempt = 1;

            while (attempt <= retries)
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    // Each attempt starts the file over, because File.Create truncates the output.
                    await DownloadFileWithProgressAsync(client, url, output, statusText, token);
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is never retried.
                    throw;
                }
                catch
                {
                    if (attempt == retries)
                        throw;

                    await Task.Delay(1000, token);
                }

                attempt++;
            }
        }

        private async Task DownloadFileWithProgressAsync(
            HttpClient client,
            string url,
            string output,
            string statusText,
            CancellationToken token)
        {
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();

            // A missing Content-Length gives -1, so progress stays at 0 until the final 100.
            long total = response.Content.Headers.ContentLength ?? -1;
            long downloaded = 0;

            await UpdateStatusAsync(statusText, 0);

            using var input = await response.Content.ReadAsStreamAsync(token);
            using var outputStream = File.Create(output);

            byte[] buffer = new byte[8192];
            int read;

            // Reports after every chunk of up to 8192 bytes; for example, 1,048,576 of 4,194,304
            // bytes gives 25%.
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                await outputStream.WriteAsync(buffer, 0, read, token);
                downloaded += read;

                double progress = total > 0 ? (double)downloaded / total * 100 : 0;
                await UpdateStatusAsync(statusText, progress);
            }

            await UpdateStatusAsync(statusText, 100);
        }

        /// <summary>
        /// Hands over to the next window. The flag must be set before Close, or the close handlers
        /// would shut down the app and kill the process.
        /// </summary>
        private async Task LaunchApplicationAfterUpdateClean()
        {
            await UpdateStatusAsync("Версия актуальна.", 100, false);
            await Task.Delay(500);

            _switchingToMain = true;

            // A saved nickname skips the login window.
            if (!string.IsNullOrEmpty(_settings.Nickname))
                new MainWindow().Show();
            else
                new LoginWindow().Show();

            // The next window is shown first, so a window is still open when the splash closes.
            this.Close();
        }
    }
}
