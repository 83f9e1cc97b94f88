/*
 * Hosts the launcher's App on the headless Avalonia platform and provides the helpers that every
 * test class uses. Opened collects each window as it opens; FreshSettings clears that list and
 * saves settings pointing to a new temporary folder. StartServer copies the test data to its own
 * temporary folder, starts the stub server on a free port, and sets Config.ApiUrl to it. Parallel
 * tests are disabled because Opened, Config.ApiUrl, saved settings and PATH are all shared by the
 * whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(PelnoTia.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelnoTia.Tests;

// Настоящий App лаунчера на безголовой платформе Avalonia
public class TestApp
{
    public static readonly List<Window> Opened = new();

    public static AppBuilder BuildAvaloniaApp()
    {
        // The class handler fires for every Window subclass and is registered once, when the app
        // is built.
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Opened.Add(w));
        return AppBuilder.Configure<App>()
            .UseReactiveUI()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    // Чистые настройки с папкой лаунчера во временной папке
    public static AppSettings FreshSettings(string nickname = "")
    {
        // Clearing the list lets each test's assertions on Opened see only its own windows.
        Opened.Clear();
        var settings = new AppSettings
        {
            Nickname = nickname,
            LauncherFolder = Path.Combine(Path.GetTempPath(), "pelnotia-tests", Guid.NewGuid().ToString("N"))
        };
        // The settings are saved so that windows reading them through AppSettings.Load get this
        // nickname and folder.
        settings.Save();
        return settings;
    }

    public static void Click(Control button)
    {
        // This raises the routed event directly, bypassing pointer input, so it also works on a
        // button hidden in XAML.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// Matches a button whose string content, or any TextBlock inside it, equals the text exactly.
    /// First throws if there is none.
    /// </summary>
    public static Button ButtonWithText(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == text ||
            b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>
    /// The null-forgiving operator means a wrong name only fails later, with a
    /// NullReferenceException.
    /// </summary>
    public static T Find<T>(Control root, string name) where T : Control => root.FindControl<T>(name)!;

    // Крутит диспетчер и таймер отрисовки (анимации уведомлений), пока условие не выполнится
    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            // With the default of 15000 ms, the test fails with this message once 15 seconds pass
            // without the condition becoming true.
            Assert.True(DateTime.UtcNow < end, "не дождались условия");
            // The render timer is ticked before the queued UI jobs are run, so that notification
            // animations and layout advance between checks.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    // Заглушка бэкенда из stubs/ на свободном порту с копией её данных; Config.ApiUrl указывает на неё
    public static async Task<(WebApplication Server, string Data)> StartServer()
    {
        string source = Path.Combine(AppContext.BaseDirectory, "data");
        // Each call gets its own data copy, so tests that edit latest.json or a profile do not
        // affect other tests.
        string data = Path.Combine(Path.GetTempPath(), "pelnotia-tests", Guid.NewGuid().ToString("N"), "data");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(data, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // Port 0 lets the OS choose a free port; after StartAsync, Urls holds the actual address.
        var server = StubServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--data", data });
        await server.StartAsync();
        // The static Config.ApiUrl keeps this address even after the server is disposed, which the
        // ServerDown tests rely on.
        Config.ApiUrl = server.Urls.First();
        return (server, data);
    }
}
