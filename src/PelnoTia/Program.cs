/*
 * Starts the Avalonia desktop app only when it creates a new Global named mutex, so a second
 * launch returns at once.
 */
using Avalonia;
using Avalonia.ReactiveUI;
using System.Threading;

namespace PelnoTia;

internal class Program
{
    /// <summary>
    /// The static field keeps the owned mutex referenced while the app runs.
    /// </summary>
    private static Mutex _mutex = null;

    public static void Main(string[] args)
    {
        const string appName = "PelnoTiaSingleton";
        bool createdNew;

        _mutex = new Mutex(true, $@"Global\{appName}", out createdNew);

        if (!createdNew)
        {
            return;
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseReactiveUI()
            .LogToTrace();
}
