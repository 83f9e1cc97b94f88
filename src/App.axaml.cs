/*
 * Starts the Avalonia application. Initialize loads the XAML markup for App. Once framework
 * startup completes, a SplashWindow becomes the main window, but only under a classic desktop
 * lifetime.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace PelnoTia;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Сначала сплэш: он сам проверяет обновления и открывает LoginWindow или MainWindow
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new SplashWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
