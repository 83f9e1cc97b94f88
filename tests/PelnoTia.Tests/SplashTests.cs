/*
 * Checks the splash window's version check against the stub's launcher/latest.json. When the
 * versions are equal, it opens a LoginWindow if no nickname is saved and a MainWindow if one is.
 * When the server reports a newer version, it downloads the updater into the launcher folder and
 * the new launcher to Launcher_new.exe in the temp folder. Starting the updater then fails, so
 * only a status error appears. An unreachable server ends in the same error, and in both failure
 * cases the splash stays the only opened window.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using static PelnoTia.Tests.TestApp;

namespace PelnoTia.Tests;

public class SplashTests
{
    [AvaloniaFact]
    public async Task SameVersion_OpensLoginWithoutNicknameAndMainWindowWithIt()
    {
        var (server, _) = await StartServer();
        await using var _server = server;

        // This relies on the test data's latest.json holding the same version as
        // Config.CurrentVersion.
        FreshSettings();
        new SplashWindow().Show();
        await WaitUntil(() => Opened.Any(w => w is LoginWindow));

        // FreshSettings clears Opened, so the assertions that follow only see windows opened by
        // the second splash.
        FreshSettings("Steve");
        new SplashWindow().Show();
        await WaitUntil(() => Opened.Any(w => w is MainWindow));
        Assert.DoesNotContain(Opened, w => w is LoginWindow);
    }

    [AvaloniaFact]
    public async Task NewerVersion_DownloadsUpdaterAndNewLauncher()
    {
        var (server, data) = await StartServer();
        await using var _server = server;
        // Any version above 1.0.0 makes the splash start an update.
        File.WriteAllText(Path.Combine(data, "launcher", "latest.json"), "{\"version\": \"9.9.9\"}");
        var settings = FreshSettings();

        var splash = new SplashWindow();
        splash.Show();
        var status = Find<TextBlock>(splash, "StatusText");
        // Windows-апдейтер на Linux не запускается: сплэш показывает ошибку после скачивания
        await WaitUntil(() => status.Text!.StartsWith("Ошибка обновления"));

        Assert.Equal(File.ReadAllBytes(Path.Combine(data, "launcher", "RMLauncherUpdater.exe")),
            File.ReadAllBytes(Path.Combine(settings.LauncherFolder, "RMLauncherUpdater.exe")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(data, "launcher", "PelnoTia.exe")),
            File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "Launcher_new.exe")));
        Assert.Single(Opened);
    }

    [AvaloniaFact]
    public async Task ServerDown_ShowsUpdateError()
    {
        var (server, _) = await StartServer();
        await server.DisposeAsync();
        FreshSettings("Steve");

        var splash = new SplashWindow();
        splash.Show();
        var status = Find<TextBlock>(splash, "StatusText");
        await WaitUntil(() => status.Text!.StartsWith("Ошибка обновления"));
        Assert.Single(Opened);
    }
}
