using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using PelnoTia;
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
        Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Opened.Add(w));
        return AppBuilder.Configure<App>()
            .UseReactiveUI()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    // Чистые настройки с папкой лаунчера во временной папке
    public static AppSettings FreshSettings(string nickname = "")
    {
        Opened.Clear();
        var settings = new AppSettings
        {
            Nickname = nickname,
            LauncherFolder = Path.Combine(Path.GetTempPath(), "pelnotia-tests", Guid.NewGuid().ToString("N"))
        };
        settings.Save();
        return settings;
    }

    public static void Click(Window window, Control button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public static T Find<T>(Control root, string name) where T : Control => root.FindControl<T>(name)!;

    // Крутит диспетчер и таймер отрисовки (анимации уведомлений), пока условие не выполнится
    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "не дождались условия");
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
