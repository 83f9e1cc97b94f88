/*
 * Covers MainWindow's secondary views: settings, profile, external links and the window buttons.
 * The settings and profile panels show in their containers in place of MainContentContainer.
 * Leaving settings with "НАЗАД" discards changes, while "СОХРАНИТЬ" writes them to AppSettings,
 * and the next launch through MainWindowTests.Launch shows them in the java arguments. The links
 * test puts a fake xdg-open script first on PATH to record the opened URLs. It uses Unix file
 * modes and ':' as the PATH separator.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;
using static PelnoTia.Tests.TestApp;

namespace PelnoTia.Tests;

public class ViewsTests
{
    [AvaloniaFact]
    public async Task Settings_ShowsSavesResetsAndNextLaunchUsesThem()
    {
        var (server, _) = await StartServer();
        await using var _server = server;
        var settings = FreshSettings("Steve");
        var window = await MainWindowTests.OpenMainWindow();
        var container = Find<ContentControl>(window, "SettingsContainer");

        Click(Find<Button>(window, "SettingsButton"));
        var view = (SettingsView)container.Content!;
        // The view shows the settings that FreshSettings saved.
        Assert.Equal(settings.LauncherFolder, Find<TextBox>(view, "GameDirTextBox").Text);
        Assert.Equal(4096, Find<Slider>(view, "RamSlider").Value);
        Assert.Equal("Версия лаунчера: " + Config.CurrentVersion, Find<TextBlock>(view, "VersionText").Text);
        Find<Slider>(view, "RamSlider").Value = 1024;
        // The slider was changed to 1024, but leaving with "НАЗАД" keeps the saved RamMb at 4096.
        Click(ButtonWithText(view, "НАЗАД"));
        Assert.False(container.IsVisible);
        Assert.True(Find<Grid>(window, "MainContentContainer").IsVisible);
        Assert.Equal(4096, AppSettings.Load().RamMb);

        Click(Find<Button>(window, "SettingsButton"));
        view = (SettingsView)container.Content!;
        Find<Slider>(view, "RamSlider").Value = 2048;
        Find<CheckBox>(view, "FullScreen").IsChecked = true;
        Find<CheckBox>(view, "AutoJoin").IsChecked = true;
        Click(ButtonWithText(view, "СОХРАНИТЬ"));
        Assert.False(container.IsVisible);

        // без перезапуска: сохранённое идёт в следующий запуск
        MainWindowTests.ClickCard(window, 0);
        await WaitUntil(() => window.SelectedServer != null);
        var args = await MainWindowTests.Launch(window, settings, "classic");
        Assert.Contains("-Xmx2048M", args);
        // With auto-join on, the last five arguments are --fullscreen and then the address and
        // port of card 0.
        Assert.Equal(new[] { "--fullscreen", "--server", "127.0.0.1", "--port", "25565" }, args[^5..]);
        // сервер 1.16.5: Java 8, библиотека, названная только по имени Maven, тоже в classpath
        Assert.True(File.Exists(Path.Combine(settings.LauncherFolder, "java", "java8", "bin", "java.exe")));
        Assert.Contains(Path.Combine("org", "lwjgl", "lwjgl", "3.2.2", "lwjgl-3.2.2.jar"), args[Array.IndexOf(args, "-cp") + 1]);

        Click(Find<Button>(window, "SettingsButton"));
        view = (SettingsView)container.Content!;
        Click(ButtonWithText(view, "Сбросить настройки"));
        // The reset values are checked after saving.
        Click(ButtonWithText(view, "СОХРАНИТЬ"));
        var reset = AppSettings.Load();
        // The reset restores 4096 MB with fullscreen and auto-join off.
        Assert.Equal((4096, false, false), (reset.RamMb, reset.Fullscreen, reset.AutoConnect));
    }

    [AvaloniaFact]
    public void Profile_OpensOverMainContentAndReturns()
    {
        FreshSettings("Steve");
        // No stub server is started here; only the switching of panels is checked.
        var window = new MainWindow();
        window.Show();
        var container = Find<ContentControl>(window, "ProfileContainer");

        Click(Find<Button>(window, "ProfileButton"));
        Assert.True(container.IsVisible);
        Assert.False(Find<Grid>(window, "MainContentContainer").IsVisible);

        Click(ButtonWithText((ProfileView)container.Content!, "НАЗАД"));
        Assert.False(container.IsVisible);
        Assert.True(Find<Grid>(window, "MainContentContainer").IsVisible);
    }

    [AvaloniaFact]
    public async Task Links_GoToSystemOpenerAndFailureIsLogged()
    {
        var settings = FreshSettings("Steve");
        var window = new MainWindow();
        window.Show();
        string bin = Path.Combine(settings.LauncherFolder, "bin");
        string opened = Path.Combine(bin, "opened.txt");
        Directory.CreateDirectory(bin);
        // Each call of the script appends its first argument as one line to opened.txt.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> \"{opened}\"\n");
        // 0b111_101_101 is mode 0755: the owner can read, write and execute, and everyone else can
        // read and execute.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        try
        {
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            Click(Find<Button>(window, "TelegramButton"));
            Click(Find<Button>(window, "DiscordButton"));
            Click(ButtonWithText(window, "НАШ САЙТ"));
            Click(ButtonWithText(window, "УЗНАТЬ ПОДРОБНЕЕ"));
            await WaitUntil(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 4);
            // Both lists are sorted before comparing because the openers run as separate processes
            // and may finish in any order; two of the buttons open the same address.
            Assert.Equal(new[] { "https://t.me/example_channel", "https://discord.gg/example", "https://site.example", "https://site.example" }.Order(),
                File.ReadAllLines(opened).Order());

            // открывателя нет: ошибка в журнале
            Environment.SetEnvironmentVariable("PATH", Path.Combine(bin, "empty"));
            Click(Find<Button>(window, "TelegramButton"));
            string log = Path.Combine(settings.LauncherFolder, "logs", "launcher.log");
            await WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("Ошибка при открытии сайта"));
        }
        finally
        {
            // PATH belongs to the whole process, so it is restored even when an assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public void WindowButtons_MinimizeAndClose()
    {
        FreshSettings("Steve");
        var window = new MainWindow();
        window.Show();
        // The minimize button is the one whose content is a TextBlock showing "—".
        Click(window.GetLogicalDescendants().OfType<Button>().First(b => b.Content is TextBlock { Text: "—" }));
        Assert.Equal(WindowState.Minimized, window.WindowState);

        // The minimized MainWindow is reused, and the two login windows are created fresh.
        foreach (var each in new Window[] { window, new LoginWindow(), new RegisterWindow() })
        {
            var closed = false;
            each.Closed += (_, _) => closed = true;
            each.Show();
            // In each window, the close button is taken as the last button whose content is an
            // Image.
            Click(each.GetLogicalDescendants().OfType<Button>().Last(b => b.Content is Image));
            Assert.True(closed);
        }
    }
}
