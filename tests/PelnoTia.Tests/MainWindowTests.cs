/*
 * Exercises the main window against the stub backend: the server cards, selecting a server, and
 * the launch path that downloads Java and a client and then starts java. OpenMainWindow, ClickCard
 * and Launch are public so that ViewsTests can reuse them. A launch is observed through two files.
 * The java.exe fixture writes its arguments to java_args.txt in the client folder, and
 * launcher.log gains a "Minecraft завершён." line for each run that finishes. Tests launch
 * repeatedly in one window and one folder, so Launch first removes the old arguments file and
 * counts the finished runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Xunit;
using static PelnoTia.Tests.TestApp;

namespace PelnoTia.Tests;

public class MainWindowTests
{
    public static async Task<MainWindow> OpenMainWindow()
    {
        var window = new MainWindow();
        window.Show();
        // The test data's server list gives two cards; with any other count this wait times out.
        await WaitUntil(() => Find<StackPanel>(window, "ServersPanel").Children.Count == 2);
        return window;
    }

    public static void ClickCard(MainWindow window, int index)
    {
        var card = (Control)Find<StackPanel>(window, "ServersPanel").Children[index];
        // The point (100, 40) is in the card's own coordinates and is translated into window
        // coordinates. Pressing and releasing the mouse there goes through real hit testing
        // instead of raising a Click event.
        var point = card.TranslatePoint(new Point(100, 40), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
    }

    /// <summary>
    /// File.ReadAllText throws while the log does not exist yet, which is why Launch checks
    /// File.Exists before its first read.
    /// </summary>
    private static string Log(AppSettings settings) =>
        File.ReadAllText(Path.Combine(settings.LauncherFolder, "logs", "launcher.log"));

    // Нажимает «ИГРАТЬ» и ждёт, пока заглушка java.exe отработает; возвращает её аргументы
    public static async Task<string[]> Launch(MainWindow window, AppSettings settings, string modPack)
    {
        string argsFile = Path.Combine(settings.LauncherFolder, "clients", modPack, "java_args.txt");
        // The file is deleted so that its reappearance can only come from this launch.
        if (File.Exists(argsFile))
            File.Delete(argsFile);
        int finished = File.Exists(Path.Combine(settings.LauncherFolder, "logs", "launcher.log"))
            ? Log(settings).Split("Minecraft завершён.").Length : 1;
        Click(Find<Button>(window, "LaunchButton"));
        await WaitUntil(() => File.Exists(argsFile));
        await WaitUntil(() => Log(settings).Split("Minecraft завершён.").Length > finished);
        return File.ReadAllLines(argsFile);
    }

    [AvaloniaFact]
    public async Task ServerList_ShowsCardsAndSelectsClickedServer()
    {
        var (server, _) = await StartServer();
        await using var _server = server;
        FreshSettings("Steve");
        var window = await OpenMainWindow();

        var cards = Find<StackPanel>(window, "ServersPanel").Children;
        // Single throws unless each card has exactly one TextBlock and one Image.
        Assert.Equal(new[] { "Classic 1.16.5", "Forge 1.20.1" },
            cards.Select(c => c.GetLogicalDescendants().OfType<TextBlock>().Single().Text));
        var icons = cards.Select(c => (Bitmap)c.GetLogicalDescendants().OfType<Image>().Single().Source!).ToArray();
        // The two test icons differ in size, 2×2 and 1×1, which shows that each card loaded its
        // own icon.
        Assert.Equal(new PixelSize(2, 2), icons[0].PixelSize);
        Assert.Equal(new PixelSize(1, 1), icons[1].PixelSize);

        // Launching with no server selected only shows a notification.
        Click(Find<Button>(window, "LaunchButton"));
        await WaitUntil(() => Find<TextBlock>(window, "NotificationText").Text == "Выберите сервер!");

        ClickCard(window, 0);
        await WaitUntil(() => window.SelectedServer != null);
        Assert.Equal(25565, window.SelectedServer!.Port);
        await WaitUntil(() => Find<TextBlock>(window, "ServerDescriptionTextBlock").Text == "Ванильное выживание 1.16.5");
    }

    [AvaloniaFact]
    public async Task ServerDown_ShowsLoadError()
    {
        var (server, _) = await StartServer();
        // The server is stopped before the window opens, but Config.ApiUrl still points to its
        // address, so loading the server list fails.
        await server.DisposeAsync();
        FreshSettings("Steve");
        var window = new MainWindow();
        window.Show();
        await WaitUntil(() => Find<TextBlock>(window, "NotificationText").Text == "Ошибка загрузки серверов");
    }

    [AvaloniaFact]
    public async Task Play_DownloadsJavaAndClientThenStartsJava()
    {
        var (server, _) = await StartServer();
        await using var _server = server;
        var settings = FreshSettings("Steve");
        var window = await OpenMainWindow();
        var notification = Find<TextBlock>(window, "NotificationText");

        // Card 1 is the Forge server, whose client folder is "forge".
        ClickCard(window, 1);
        await WaitUntil(() => window.SelectedServer != null);
        string client = Path.Combine(settings.LauncherFolder, "clients", "forge");
        string argsFile = Path.Combine(client, "java_args.txt");
        Click(Find<Button>(window, "LaunchButton"));
        await WaitUntil(() => File.Exists(argsFile) && Log(settings).Contains("Minecraft успешно запущен!"));
        // The second click happens while the first java run has not finished, so it is refused.
        Click(Find<Button>(window, "LaunchButton"));
        await WaitUntil(() => notification.Text == "Minecraft уже запущен!");
        // The test waits for the run to end before it reads the arguments.
        await WaitUntil(() => Log(settings).Contains("Minecraft завершён."));

        var args = File.ReadAllLines(argsFile);
        Assert.True(File.Exists(Path.Combine(settings.LauncherFolder, "java", "java17", "bin", "java.exe")));
        Assert.Equal("Steve", args[Array.IndexOf(args, "--username") + 1]);
        // 4096 MB is the RAM value of fresh settings.
        Assert.Contains("-Xmx4096M", args);
        // библиотеки родителя из inheritsFrom идут первыми, затем профиля, затем jar версии
        string libraries = Path.Combine(client, "libraries");
        Assert.Equal(new[]
            {
                Path.Combine(libraries, "org", "joml", "joml", "1.10.5", "joml-1.10.5.jar"),
                Path.Combine(libraries, "net", "minecraftforge", "fmlloader", "1.20.1-47.2.0", "fmlloader-1.20.1-47.2.0.jar"),
                Path.Combine(client, "versions", "1.20.1", "1.20.1.jar")
            },
            args[Array.IndexOf(args, "-cp") + 1].Split(Path.PathSeparator));
        // The main class comes right after the classpath value.
        Assert.Equal("cpw.mods.bootstraplauncher.BootstrapLauncher", args[Array.IndexOf(args, "-cp") + 2]);
        // Fresh settings have fullscreen and auto-join off, so neither flag is passed.
        Assert.DoesNotContain("--fullscreen", args);
        Assert.DoesNotContain("--server", args);
        // The game process output is copied into the launcher log under a "[Minecraft]" prefix.
        await WaitUntil(() => Log(settings).Contains("[Minecraft] java "));
    }

    [AvaloniaFact]
    public async Task Relaunch_SkipsIntactClientAndDownloadsChangedOneAgain()
    {
        var (server, data) = await StartServer();
        await using var _server = server;
        var settings = FreshSettings("Steve");
        var window = await OpenMainWindow();
        ClickCard(window, 1);
        await WaitUntil(() => window.SelectedServer != null);
        // The first launch downloads the client. The second finds every hash matching and logs
        // that the client is already up to date.
        await Launch(window, settings, "forge");

        await Launch(window, settings, "forge");
        Assert.Contains("Клиент для Forge уже актуален.", Log(settings));

        string jar = Path.Combine(settings.LauncherFolder, "clients", "forge", "versions", "1.20.1", "1.20.1.jar");
        // Changing the jar makes its SHA-256 differ from client_hash.json, so the next launch
        // downloads the client again.
        File.WriteAllText(jar, "changed");
        // мир игрока не входит в клиент и переживает новое скачивание
        string world = Path.Combine(settings.LauncherFolder, "clients", "forge", "saves", "Мир", "level.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(world)!);
        File.WriteAllText(world, "world");
        await Launch(window, settings, "forge");
        Assert.Contains("Файл повреждён или изменён: " + jar, Log(settings));
        // The jar again matches the copy in the server data.
        Assert.Equal(File.ReadAllText(Path.Combine(data, "clients", "forge", "versions", "1.20.1", "1.20.1.jar")), File.ReadAllText(jar));
        Assert.Equal("world", File.ReadAllText(world));
    }

    [AvaloniaFact]
    public async Task Play_FillsProfileJvmArgumentsInFolderWithSpacesAndUsesDefaultNickname()
    {
        var (server, data) = await StartServer();
        await using var _server = server;
        // This edits the server's data copy before any launch, so both the zip and the hashes
        // contain the modified profile. It inserts arguments.jvm with placeholders just before
        // "libraries".
        string profile = Path.Combine(data, "clients", "forge", "versions", "1.20.1-forge", "1.20.1-forge.json");
        File.WriteAllText(profile, File.ReadAllText(profile).Replace("\"libraries\"", "\"arguments\": { \"jvm\": [" +
            "\"-Djava.library.path=${natives_directory}\", \"-Dminecraft.launcher.brand=${launcher_name}\", \"-cp\", \"${classpath}\"] },\n  \"libraries\""));
        // A null nickname makes the launcher fall back to "Игрок".
        var settings = FreshSettings(null!);
        // The folder name contains a space. It is saved so that the window reads it when it opens.
        settings.LauncherFolder = Path.Combine(settings.LauncherFolder, "Zalve Nex");
        settings.Save();
        var window = await OpenMainWindow();
        ClickCard(window, 1);
        await WaitUntil(() => window.SelectedServer != null);

        var args = await Launch(window, settings, "forge");
        string client = Path.Combine(settings.LauncherFolder, "clients", "forge");
        Assert.Equal("Игрок", args[Array.IndexOf(args, "--username") + 1]);
        // The first -cp value still holds the three entries of the forge profile.
        Assert.Equal(3, args[Array.IndexOf(args, "-cp") + 1].Split(Path.PathSeparator).Length);
        // Last is used because several -Djava.library.path arguments may be present; the last one
        // must have the natives placeholder filled with client/natives.
        Assert.Equal("-Djava.library.path=" + Path.Combine(client, "natives"), args.Last(a => a.StartsWith("-Djava.library.path=")));
        Assert.DoesNotContain(args, a => a.Contains("${"));
    }
}
